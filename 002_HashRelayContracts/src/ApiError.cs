/*
 * Error record: code and message required; trace id and per-key message arrays optional.
 */
namespace HashRelay.Contracts;

public sealed record ApiError(
    string Code,
    string Message,
    string? TraceId = null,
    IReadOnlyDictionary<string, string[]>? Details = null);
