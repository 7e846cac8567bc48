// Stand-in for the HashRelay server: the live notification hub (HubMethods.Path).
using HashRelay.Contracts;
using Microsoft.AspNetCore.SignalR;

namespace HashRelay.StandIn;

public sealed class NotificationHub(RelayState state, IHubContext<NotificationHub> hubContext) : Hub {
    public HelloResponse Hello(HelloRequest hello) {
        if (RelayState.CheckEndpoint(hello.EndpointId ?? "", hello.Name) is { } bad)
            throw new HubException(string.Join(" ", bad.Select(b => $"{b.Key}: {b.Value[0]}")));
        HelloResponse response;
        List<NotificationMessage> replay;
        lock (state.Sync) {
            state.ByConnection(Context.ConnectionId)?.Connections.Remove(Context.ConnectionId);
            RelayState.Endpoint ep = state.Upsert(hello.EndpointId!, hello.Name, hello.Platform, hello.AgentVersion);
            ep.Connections[Context.ConnectionId] = Context;
            replay = ep.Pending.Values.Select(m => m with { Replayed = true }).ToList();
            response = new HelloResponse(state.Tenant, ep.Id, ep.Name, ep.Tags.ToList(), DateTimeOffset.UtcNow, replay.Count);
        }
        // Sent once this call has returned, through the hub context that outlives it.
        string connectionId = Context.ConnectionId;
        _ = Task.Run(async () => {
            foreach (NotificationMessage m in replay)
                await hubContext.Clients.Client(connectionId).SendAsync(HubMethods.NotificationReceived, m);
        });
        return response;
    }

    public IReadOnlyList<string> Subscribe(string[] tags) => Change(ep => ep.Tags.Concat(tags));

    public IReadOnlyList<string> Unsubscribe(string[] tags) {
        IReadOnlyList<string> removed = Normalize(tags);
        return Change(ep => ep.Tags.Except(removed));
    }

    public void Ack(Guid deliveryId) {
        lock (state.Sync)
            state.Ack(deliveryId);
    }

    public override Task OnDisconnectedAsync(Exception? exception) {
        lock (state.Sync)
            state.ByConnection(Context.ConnectionId)?.Connections.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    private IReadOnlyList<string> Change(Func<RelayState.Endpoint, IEnumerable<string>> newTags) {
        lock (state.Sync) {
            RelayState.Endpoint ep = state.ByConnection(Context.ConnectionId)
                ?? throw new HubException("Send Hello first.");
            ep.Tags = Normalize(newTags(ep)).ToList();
            return ep.Tags.ToList();
        }
    }

    private static IReadOnlyList<string> Normalize(IEnumerable<string> tags) {
        try {
            return Tags.NormalizeAll(tags);
        } catch (ArgumentException ex) {
            throw new HubException(ex.Message);
        }
    }
}
