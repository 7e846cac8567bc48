/*
 * Device-code request record: only the endpoint id is non-nullable; other fields may be null.
 */
namespace HashRelay.Contracts;

public sealed record DeviceCodeRequest(
    string EndpointId,
    string? DeviceName,
    string? Platform,
    string? AgentVersion,
    string? Client);
