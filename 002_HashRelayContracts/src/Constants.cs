/*
 * Shared contract constants: length and size limits for validated fields, the accepted image
 * content types, and the fixed priority and scope strings, plus a normalizer that maps free-form
 * priority input onto the priority set.
 */
using System;

namespace HashRelay.Contracts;

/// <summary>
/// Validation limits.
/// </summary>
public static class Limits
{
    public const int TitleMax = 120;
    public const int BodyMax = 1_000;
    public const int UrlMax = 2_048;
    public const int LabelMax = 80;
    public const int EndpointIdMax = 64;
    public const int DeviceNameMax = 80;

    public const int MarkdownMax = 20_000; // markdown body
    public const int DiagramMax = 10_000;
    public const int ImageMaxBytes = 3 * 1024 * 1024; // uploaded image asset
    public static readonly string[] ImageContentTypes = ["image/png", "image/jpeg", "image/gif", "image/webp"];
}

public static class Priorities
{
    public const string Low = "low";
    public const string Normal = "normal";
    public const string High = "high";
    public static readonly string[] All = [Low, Normal, High];

    public static bool TryNormalize(string? p, out string value)
    {
        value = Normal;
        // Null, empty or whitespace input succeeds with normal; other input is trimmed and
        // lowercased, so " HIGH " yields high, while an unknown word such as urgent returns false
        // and leaves value as normal.
        if (string.IsNullOrWhiteSpace(p)) return true;
        var lower = p.Trim().ToLowerInvariant();
        if (!All.AsSpan().Contains(lower)) return false;
        value = lower;
        return true;
    }
}

public static class Scopes
{
    public const string Publish = "publish";
    public const string Subscribe = "subscribe";
    public static readonly string[] All = [Publish, Subscribe];
}
