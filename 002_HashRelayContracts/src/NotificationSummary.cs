/*
 * Summary of one published notification with matched and delivered counts; the four trailing
 * members default to false or null, so positional construction may omit them.
 */
namespace HashRelay.Contracts;

public sealed record NotificationSummary(
    Guid NotificationId,
    IReadOnlyList<string> Tags,
    string? Title,
    string? Body,
    string Url,
    string Priority,
    DateTimeOffset PublishedAtUtc,
    int MatchedEndpoints,
    int Delivered,
    bool HasMarkdown = false,
    bool HasDiagram = false,
    string? ImageUrl = null,
    string? DetailUrl = null);
