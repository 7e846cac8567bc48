/*
 * Keeps a SignalR connection to the relay hub alive and turns hub callbacks into .NET events. Two
 * layers of recovery cooperate. The hub's automatic reconnect handles dropped connections, and
 * when the hub closes for good the Closed handler calls StartAsync, which loops until a start
 * succeeds. Hello is re-sent after every successful start or reconnect. A semaphore serializes
 * starts, and the _disposed flag stops the restart paths once DisposeAsync runs.
 */
using HashRelay.Contracts;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace HashRelay.Client;

public enum ListenerState { Disconnected, Connecting, Connected, Reconnecting }

/// <summary>
/// SignalR connection to the relay hub with infinite reconnect, and a fresh <c>Hello</c>
/// on every (re)connect so the endpoint's subscriptions survive a dropped connection.
/// </summary>
public sealed class RelayListener : IAsyncDisposable {
    /// <summary>
    /// Backoff by previous retry count: 0 is immediate, 1 waits 2s, 2 waits 5s, 3 waits 10s, and 4
    /// or more wait 30s. For example, the seventh retry uses index min(6,4)=4.
    /// </summary>
    private static readonly TimeSpan[] Steps = [
        TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30),
    ];

    private sealed class InfiniteRetryPolicy : IRetryPolicy {
        /// <summary>
        /// Never returns null, so the hub's automatic reconnect never gives up on its own.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext ctx)
            => Steps[Math.Min((int)ctx.PreviousRetryCount, Steps.Length - 1)];
    }

    private readonly HubConnection _hub;
    private readonly HelloRequest _hello;
    /// <summary>
    /// Admits one StartAsync at a time, so the Closed handler's restart and a caller's start cannot
    /// both call the hub's StartAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Volatile because DisposeAsync writes it while the Closed handler and the start loop read it,
    /// possibly on other threads.
    /// </summary>
    private volatile bool _disposed;

    public event Action<NotificationMessage>? NotificationReceived;
    public event Action<IReadOnlyList<string>>? SubscriptionsChanged;
    public event Action<ListenerState, Exception?>? StateChanged;
    public event Action<HelloResponse>? Registered;
    /// <summary>The API key was revoked. The hub reconnects forever with it, so the
    /// app has to clear it or the agent keeps retrying a dead credential.</summary>
    public event Action<string>? CredentialRevoked;

    public ListenerState State { get; private set; } = ListenerState.Disconnected;
    public HelloResponse? LastHello { get; private set; }
    public Exception? LastError { get; private set; }

    public RelayListener(
        RelayConfig config,
        string platform,
        string agentVersion,
        ILoggerFactory? loggerFactory = null,
        Func<HttpMessageHandler, HttpMessageHandler>? configureHandler = null) {
        if (!config.IsLoggedIn)
            throw new InvalidOperationException("No API key configured.");

        _hello = new HelloRequest(config.EndpointId, config.DeviceName, platform, agentVersion);

        // ServerUri ends in '/', and trimming the hub path's leading slash keeps it relative, so
        // any base path on the server URL is preserved.
        Uri hubUrl = new(config.ServerUri, HubMethods.Path.TrimStart('/'));
        IHubConnectionBuilder builder = new HubConnectionBuilder()
            .WithUrl(hubUrl, o => {
                // The key is read from config on every connect, so replacing ApiKey on this same
                // config object takes effect at the next (re)connect.
                o.AccessTokenProvider = () => Task.FromResult<string?>(config.ApiKey);
                if (configureHandler is not null)
                    o.HttpMessageHandlerFactory = configureHandler;
            })
            .WithAutomaticReconnect(new InfiniteRetryPolicy())
            .WithServerTimeout(TimeSpan.FromSeconds(60))
            .WithKeepAliveInterval(TimeSpan.FromSeconds(15));
        if (loggerFactory is not null)
            builder.ConfigureLogging(l => l.Services.AddSingleton(loggerFactory));
        _hub = builder.Build();

        _hub.On<NotificationMessage>(HubMethods.NotificationReceived, m => NotificationReceived?.Invoke(m));
        _hub.On<string>(HubMethods.CredentialRevoked, reason => CredentialRevoked?.Invoke(reason));
        _hub.On<IReadOnlyList<string>>(HubMethods.SubscriptionsChanged, t => SubscriptionsChanged?.Invoke(t));
        _hub.Reconnecting += ex => { Set(ListenerState.Reconnecting, ex); return Task.CompletedTask; };
        // A reconnect is a new connection, so Hello is sent again. CancellationToken.None is used
        // because no caller token exists here.
        _hub.Reconnected += async _ => {
            Set(ListenerState.Connected, null);
            await SayHelloAsync(CancellationToken.None);
        };
        _hub.Closed += async ex => {
            Set(ListenerState.Disconnected, ex);
            // Automatic reconnect gives up on a 401, so retry the whole start ourselves —
            // the key may have been fixed since.
            if (!_disposed) {
                // The second _disposed check covers disposal during the 10-second wait.
                await Task.Delay(TimeSpan.FromSeconds(10));
                if (!_disposed)
                    await StartAsync(CancellationToken.None);
            }
        };
    }

    /// <summary>Connects, retrying until the server answers, then sends <c>Hello</c>.</summary>
    public async Task StartAsync(CancellationToken ct) {
        await _gate.WaitAsync(ct);
        try {
            // Returns without error if the hub is already connecting, connected or reconnecting,
            // so a duplicate start is a no-op.
            if (_hub.State != HubConnectionState.Disconnected)
                return;
            Set(ListenerState.Connecting, null);
            while (!ct.IsCancellationRequested && !_disposed) {
                try {
                    await _hub.StartAsync(ct);
                    Set(ListenerState.Connected, null);
                    await SayHelloAsync(ct);
                    return;
                } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                    throw;
                } catch (Exception ex) {
                    // StartAsync leaves the hub Disconnected on failure, so a later
                    // call reconnects instead of throwing "already started".
                    Set(ListenerState.Reconnecting, ex);
                    // Cancelling during this delay throws out of the loop, and the finally still
                    // releases the gate.
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);
                }
            }
        } finally {
            _gate.Release();
        }
    }

    private async Task SayHelloAsync(CancellationToken ct) {
        try {
            // A failed Hello leaves the state unchanged but records the error and raises
            // StateChanged again with the current state. Cancellation propagates.
            HelloResponse hello = await _hub.InvokeAsync<HelloResponse>(HubMethods.Hello, _hello, ct);
            LastHello = hello;
            Registered?.Invoke(hello);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            Set(State, ex);
        }
    }

    /// <summary>
    /// Both return the hub's reply list, and their failures reach the caller, unlike AckAsync.
    /// </summary>
    public Task<IReadOnlyList<string>> SubscribeAsync(IEnumerable<string> tags, CancellationToken ct = default)
        => _hub.InvokeAsync<IReadOnlyList<string>>(HubMethods.Subscribe, tags.ToArray(), ct);

    public Task<IReadOnlyList<string>> UnsubscribeAsync(IEnumerable<string> tags, CancellationToken ct = default)
        => _hub.InvokeAsync<IReadOnlyList<string>>(HubMethods.Unsubscribe, tags.ToArray(), ct);

    public async Task AckAsync(Guid deliveryId) {
        try {
            // Acks are dropped while not connected and any send error is swallowed. SendAsync
            // waits for no server reply.
            if (_hub.State == HubConnectionState.Connected)
                await _hub.SendAsync(HubMethods.Ack, deliveryId);
        } catch {
            // Best-effort.
        }
    }

    private void Set(ListenerState s, Exception? ex) {
        State = s;
        // LastError keeps the most recent non-null error, so a later transition without one does
        // not clear it.
        if (ex is not null)
            LastError = ex;
        StateChanged?.Invoke(s, ex);
    }

    public async ValueTask DisposeAsync() {
        // The flag is set before disposing the hub so that the Closed handler, if it runs as the
        // hub shuts down, does not schedule a restart.
        _disposed = true;
        await _hub.DisposeAsync();
        _gate.Dispose();
    }
}
