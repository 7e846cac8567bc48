/*
 * Request and reply records for a hello exchange; the reply adds an optional tenant,
 * subscriptions, server time and a pending replay count.
 */
using System;
using System.Collections.Generic;

namespace HashRelay.Contracts;

public sealed record HelloRequest(string EndpointId, string? Name, string Platform, string AgentVersion);
public sealed record HelloResponse(
    TenantInfo? Tenant,
    string EndpointId,
    string Name,
    IReadOnlyList<string> Subscriptions,
    DateTimeOffset ServerTime,
    int PendingReplay);
