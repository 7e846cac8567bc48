using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace HashRelay.Contracts;

/// <summary>Hashtag normalization shared by client and server. A tag is stored canonical:
/// lowercase, no leading '#', <c>[a-z0-9_-]</c>, max <see cref="MaxLength"/>.</summary>
public static partial class Tags
{
    /// <summary>
    /// The quantifier {0,63} in ValidTag matches this limit and has to be updated with it.
    /// </summary>
    public const int MaxLength = 64;

    /// <summary>A publication can announce at most this many tags.</summary>
    public const int MaxPerPublication = 10;

    // source-generated regex: anchored, single leading-anchor char so it can never catastrophically backtrack.
    [GeneratedRegex("^[a-z0-9][a-z0-9_-]{0,63}$")]
    private static partial Regex ValidTag();

    /// <summary>True when <paramref name="raw"/> is a recognizable hashtag (a leading '#' is allowed).</summary>
    public static bool TryNormalize(string raw, out string tag)
    {
        tag = string.Empty;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var s = raw.Trim();
        while (s.StartsWith('#')) s = s[1..];
        // Inner spaces or '#' after stripping make the regex fail, so "# tag" and "#a#b" are
        // rejected while "  ##Foo " becomes "foo".
        s = s.Trim().ToLowerInvariant();
        // The regex also caps length at 64, so this check only rejects empty input early; changing
        // MaxLength alone does not lift the limit.
        if (s.Length == 0 || s.Length > MaxLength) return false;
        if (!ValidTag().IsMatch(s)) return false;
        tag = s;
        return true;
    }

    /// <summary>Normalize or throw <see cref="ArgumentException"/> when the tag is not valid.</summary>
    public static string Normalize(string raw) =>
        TryNormalize(raw, out var t) ? t : throw new ArgumentException($"'{raw}' is not a valid hashtag. Use letters, digits, '_' or '-' (max {MaxLength} chars).", nameof(raw));

    /// <summary>Normalize and de-duplicate, preserving first-seen order.</summary>
    public static IReadOnlyList<string> NormalizeAll(IEnumerable<string> raw)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<string>();
        foreach (var item in raw)
        {
            // Null items are passed on as empty strings, so a null element throws
            // ArgumentException rather than being skipped. One bad item aborts the whole list.
            var t = Normalize(item ?? string.Empty);
            // Duplicates are detected after normalization, so "#Rust" and "rust" count once and
            // the first one keeps its position.
            if (!seen.Add(t)) continue;
            list.Add(t);
        }
        return list;
    }

    /// <summary>Display form with the conventional leading '#'.</summary>
    public static string Display(string tag) => "#" + tag;

    /// <summary>Display form with '#', space separated.</summary>
    public static string DisplayAll(IEnumerable<string> tags) => string.Join(' ', tags.Select(Display));

    /// <summary>True when a positional CLI argument is a hashtag (starts with '#').</summary>
    public static bool LooksLikeTag(string arg) => arg.StartsWith('#') && arg.Length > 1;
}

/// <summary>API credential kinds.</summary>
public static class CredentialKinds
{
    public const string Api = "api";
    public const string Device = "device";
}

/// <summary>Stable machine-readable error codes used in error bodies.</summary>
public static class ErrorCodes
{
    public const string Validation = "validation_failed";
    public const string Unauthenticated = "unauthenticated";
    public const string Forbidden = "forbidden";
    public const string NotFound = "not_found";
    public const string Conflict = "conflict";
    public const string Throttled = "throttled";
    public const string Unexpected = "unexpected";
}

/// <summary>The notification hub path and method names shared by server and client.</summary>
public static class HubMethods
{
    public const string Path = "/hubs/notifications";

    // server -> client
    public const string NotificationReceived = "NotificationReceived";
    public const string SubscriptionsChanged = "SubscriptionsChanged";
    public const string CredentialRevoked = "CredentialRevoked";
    public const string Hello = "Hello";

    // client -> server
    public const string Subscribe = "Subscribe";
    public const string Unsubscribe = "Unsubscribe";
    /// <summary>
    /// These strings are matched by name on both sides, so renaming one breaks clients built
    /// against the old value.
    /// </summary>
    public const string Ack = "Ack";
}
