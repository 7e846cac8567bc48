/*
 * Immutable records for publish requests, publish results, image uploads and identity responses,
 * plus a source-generated regex that tags can be checked against before a request is built.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace HashRelay.Contracts;

/// <summary>
/// Hard pre-filter for tags: 1–64 characters, starting with a lowercase letter or digit,
/// followed by lowercase letters, digits, underscores or hyphens.
/// </summary>
public static partial class HashRelayTagRules
{
    /// <summary>
    /// The anchors force a whole-string match, so "build-42" passes, while "Ops", "-ops" or a
    /// 65-character tag fail.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9_-]{0,63}$")]
    public static partial Regex TagPattern();
}

/// <summary>
/// Every member after Title defaults to null, so a caller can publish with only tags and a title.
/// </summary>
public sealed record PublishRequest(
    IReadOnlyList<string> Tags,
    string Title,
    string? Body = null,
    string? Url = null,
    string? Priority = null,
    System.Guid? NotificationId = null,
    string? Markdown = null,
    string? ImageUrl = null,
    string? Diagram = null);

public sealed record PublishResult(
    System.Guid NotificationId,
    System.DateTimeOffset AcceptedAtUtc,
    IReadOnlyList<string> Tags,
    string Title,
    int MatchedEndpoints,
    int DeliveredLive,
    int Queued,
    bool Duplicate,
    string? DetailUrl = null,
    string? ImageUrl = null);

public sealed record ImageUploadResult(
    string Id,
    string Url,
    long Bytes,
    string ContentType);

public sealed record MeResponse(
    TenantInfo Tenant,
    CredentialInfo Credential,
    System.DateTimeOffset ServerTime,
    string ServerVersion);
