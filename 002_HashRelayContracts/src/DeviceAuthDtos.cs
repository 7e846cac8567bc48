namespace HashRelay.Contracts;

/// <summary>
/// Polled by a device after the user approved it. Send the device code; the reply
/// says whether the user approved (tenant + credential attached) or it is still
/// pending.
/// </summary>
public sealed record DeviceTokenRequest(string DeviceCode);

/// <summary>
/// The device-code exchange result. With <c>Status</c> <c>"approved"</c> the tenant and
/// credential are populated; with <c>"pending"</c> they are not and the client polls again.
/// </summary>
public sealed record DeviceTokenResponse(
    string Status,
    string? Token,
    TenantInfo? Tenant,
    CredentialInfo? Credential);
