namespace HashRelay.Contracts;

/// <summary>
/// One endpoint of the tenant; Online is true while it has a live hub connection.
/// </summary>
public sealed record EndpointInfo(
    string EndpointId,
    string Name,
    string? Platform,
    string? AgentVersion,
    IReadOnlyList<string> Subscriptions,
    bool Online);

/// <summary>
/// What <see cref="HelloRequest"/> carries, less the endpoint id that the route holds.
/// </summary>
public sealed record RegisterEndpointRequest(string? Name, string? Platform, string? AgentVersion);

public sealed record SubscriptionsRequest(IReadOnlyList<string> Tags);

public sealed record SubscriptionsResponse(string EndpointId, IReadOnlyList<string> Tags);
