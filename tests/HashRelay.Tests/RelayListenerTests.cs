/*
 * Drives a RelayListener against an in-process StandIn server and checks both the events it raises
 * and what the server's HTTP API reports. Seen hooks each listener event and queues it in a
 * channel, so a test can await events in the order they fired. The tests cover live delivery with
 * acknowledgement, tag changes made from either side, replay of a notification published while the
 * endpoint was offline, key revocation, and reconnecting after the server restarts on the same
 * port.
 */
using System.Net.Http.Headers;
using System.Threading.Channels;
using HashRelay.Client;
using HashRelay.Contracts;

namespace HashRelay.Tests;

public class RelayListenerTests {
    /// <summary>What a listener raised, in order, for the test to wait on.</summary>
    private sealed class Seen {
        /// <summary>
        /// Unbounded, so TryWrite from an event handler always succeeds and never blocks the
        /// listener.
        /// </summary>
        public readonly Channel<NotificationMessage> Notifications = Channel.CreateUnbounded<NotificationMessage>();
        public readonly Channel<HelloResponse> Registrations = Channel.CreateUnbounded<HelloResponse>();
        public readonly Channel<IReadOnlyList<string>> SubscriptionChanges = Channel.CreateUnbounded<IReadOnlyList<string>>();
        public readonly Channel<ListenerState> States = Channel.CreateUnbounded<ListenerState>();

        public Seen(RelayListener listener) {
            listener.NotificationReceived += m => Notifications.Writer.TryWrite(m);
            listener.Registered += h => Registrations.Writer.TryWrite(h);
            listener.SubscriptionsChanged += t => SubscriptionChanges.Writer.TryWrite(t);
            listener.StateChanged += (s, _) => States.Writer.TryWrite(s);
        }

        /// <summary>
        /// Fails with a TimeoutException after StandIn.Wait, so a test fails instead of hanging
        /// when an expected event never fires.
        /// </summary>
        public static async Task<T> Next<T>(Channel<T> channel) => await channel.Reader.ReadAsync().AsTask().WaitAsync(StandIn.Wait);

        public async Task WaitForState(ListenerState state) {
            // States passed through on the way are read and dropped, so a later wait only sees
            // changes after this one.
            while (await Next(States) != state) { }
        }
    }

    [Fact]
    public async Task Notifications_arrive_live_are_acknowledged_replayed_and_subscriptions_follow() {
        await using StandIn server = await StandIn.StartAsync();
        using HashRelayApi api = server.Api();
        RelayListener listener = server.Listener("live-1");
        Seen seen = new(listener);

        await listener.StartAsync(CancellationToken.None);
        HelloResponse hello = await Seen.Next(seen.Registrations);
        Assert.Equal(ListenerState.Connected, listener.State);
        // PendingReplay is 0 because nothing was published to this endpoint before it connected to
        // the fresh server.
        Assert.Equal(("live-1", "Acme Ops", 0), (hello.EndpointId, hello.Tenant?.Name, hello.PendingReplay));
        // The test expects the tag back in normalized form, with the leading # dropped and the
        // name in lower case.
        Assert.Equal(["builds"], await listener.SubscribeAsync(["#Builds"]));
        Assert.True((await api.EndpointsAsync()).Single().Online);

        PublishResult sent = await api.PublishAsync(new PublishRequest(["builds"], "Build finished", "All green",
            "https://ci.test/1", "high", Markdown: "**green**"));
        NotificationMessage live = await Seen.Next(seen.Notifications);
        // The only endpoint holding the tag is online, so the notification goes out live and
        // nothing is queued.
        Assert.Equal((1, 0), (sent.DeliveredLive, sent.Queued));
        Assert.Equal((sent.NotificationId, "Build finished", "All green", "https://ci.test/1", "high", false, true),
            (live.NotificationId, live.Title, live.Body, live.Url, live.Priority, live.Replayed, live.Rich));
        Assert.Equal(["builds"], live.Tags);
        await listener.AckAsync(live.DeliveryId);
        // Polled rather than asserted once, since the delivered count may only update after
        // AckAsync returns.
        await StandIn.Until(async () => (await api.RecentNotificationsAsync(1))[0].Delivered == 1);

        // Each call returns the endpoint's whole tag list, and "#builds" matches "builds" through
        // the same normalization.
        Assert.Equal(["builds", "ops"], await listener.SubscribeAsync(["ops"]));
        Assert.Equal(["ops"], await listener.UnsubscribeAsync(["#builds"]));
        // A change made through the API is pushed to the connected listener, which raises
        // SubscriptionsChanged with the full list and the new tag at the end.
        await api.AddSubscriptionsAsync("live-1", ["deploy"]);
        Assert.Equal(["ops", "deploy"], await Seen.Next(seen.SubscriptionChanges));

        // Disposing disconnects the endpoint, so the next publish has no live receiver and is held
        // for replay.
        await listener.DisposeAsync();
        PublishResult offline = await api.PublishAsync(new PublishRequest(["ops"], "While away"));
        // A new listener with the same endpoint id is treated as that endpoint, so its Hello
        // reports the one held notification, which then arrives with Replayed set.
        await using RelayListener again = server.Listener("live-1");
        Seen seenAgain = new(again);
        await again.StartAsync(CancellationToken.None);
        Assert.Equal(1, (await Seen.Next(seenAgain.Registrations)).PendingReplay);
        NotificationMessage replayed = await Seen.Next(seenAgain.Notifications);
        Assert.Equal((offline.NotificationId, true), (replayed.NotificationId, replayed.Replayed));
    }

    [Fact]
    public void A_config_with_no_key_is_refused() {
        RelayConfig config = new() { Server = "http://127.0.0.1:9", ApiKey = " " };

        // A whitespace-only key is refused in the constructor, before any connection attempt.
        Assert.Throws<InvalidOperationException>(() => new RelayListener(config, "linux", "1.0.0"));
    }

    [Fact]
    public async Task Revocation_raises_CredentialRevoked_and_the_key_then_gets_401() {
        await using StandIn server = await StandIn.StartAsync();
        await using RelayListener listener = server.Listener("revoked");
        TaskCompletionSource<string> revoked = new();
        listener.CredentialRevoked += reason => revoked.TrySetResult(reason);
        await listener.StartAsync(CancellationToken.None);

        using HttpClient http = new() { BaseAddress = server.Uri };
        // Uses the same key as the listener, so revoking it should both notify the listener and
        // make later API calls with the key fail with 401.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", StandIn.Key);
        (await http.PostAsync("stub/revoke", null)).EnsureSuccessStatusCode();

        Assert.False(string.IsNullOrWhiteSpace(await revoked.Task.WaitAsync(StandIn.Wait)));
        using HashRelayApi api = server.Api();
        HashRelayApiException ex = await Assert.ThrowsAsync<HashRelayApiException>(() => api.MeAsync());
        Assert.True(ex.IsUnauthorized);
    }

    [Fact]
    public async Task A_restarted_server_brings_the_listener_back_and_Hello_is_sent_again() {
        // Not declared with await using, because the test stops this server partway and starts
        // another one.
        StandIn server = await StandIn.StartAsync();
        // Reused for the restarted server, so the address already in the listener's config reaches
        // it.
        int port = server.Uri.Port;
        await using RelayListener listener = server.Listener("comeback");
        Seen seen = new(listener);
        await listener.StartAsync(CancellationToken.None);
        await Seen.Next(seen.Registrations);

        await server.DisposeAsync();
        await seen.WaitForState(ListenerState.Reconnecting);
        await using StandIn restarted = await StandIn.StartAsync(port);
        using HashRelayApi api = restarted.Api();

        // The restarted server knows the endpoint only from a new Hello.
        await StandIn.Until(async () => (await api.EndpointsAsync()).Any(e => e.EndpointId == "comeback" && e.Online));
        // The endpoint shows online on the new server only after a fresh Hello, so by then the
        // listener is Connected and a second Registrations event is queued.
        Assert.Equal(ListenerState.Connected, listener.State);
        Assert.Equal("comeback", (await Seen.Next(seen.Registrations)).EndpointId);
    }
}
