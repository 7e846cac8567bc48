/*
 * Device-code reply carrying both codes, verification links, and expiry and polling intervals as
 * whole seconds.
 */
namespace HashRelay.Contracts;

public sealed record DeviceCodeResponse(
    string DeviceCode,
    string UserCode,
    string VerificationUrl,
    string? VerificationUrlComplete,
    int ExpiresInSeconds,
    int IntervalSeconds);
