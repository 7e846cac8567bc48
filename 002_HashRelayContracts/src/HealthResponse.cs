/*
 * Health status record pairing a status and version string with an offset-aware timestamp.
 */
namespace HashRelay.Contracts;

public sealed record HealthResponse(
    string Status,
    string Version,
    DateTimeOffset Time);
