/*
 * Starts the StandIn web app in-process with a fixed key, tenant name and key label, and builds
 * API clients and listeners already set up for it. Warnings and above are the only log output
 * kept.
 */
using HashRelay.Client;
using HashRelay.StandIn;
using Microsoft.AspNetCore.Builder;

namespace HashRelay.Tests;

/// <summary>The stand-in server started in-process on 127.0.0.1, for one test.</summary>
internal sealed class StandIn : IAsyncDisposable {
    public const string Key = "test-key";
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    private readonly WebApplication _app;
    public Uri Uri { get; }

    private StandIn(WebApplication app) {
        _app = app;
        // Read after StartAsync, so when port 0 was asked for, this holds the port that was
        // actually bound.
        Uri = new Uri(app.Urls.First());
    }

    public static async Task<StandIn> StartAsync(int port = 0) {
        WebApplication app = StandInServer.Build([
            "--urls", $"http://127.0.0.1:{port}", "--ApiKey", Key, "--TenantName", "Acme Ops", "--KeyLabel", "ci",
            "--Logging:LogLevel:Default=Warning",
        ]);
        await app.StartAsync();
        return new StandIn(app);
    }

    /// <summary>Polls until the condition holds; fails after <see cref="Wait"/>.</summary>
    public static async Task Until(Func<Task<bool>> condition) {
        // The condition is checked first and then every 50 ms, and the deadline is checked only
        // after a failed check.
        for (DateTime end = DateTime.UtcNow + Wait; !await condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, "Timed out waiting.");
    }

    public HashRelayApi Api(string? key = Key) => new(Uri, key);

    public RelayListener Listener(string endpointId)
        => new(new RelayConfig { Server = Uri.ToString(), ApiKey = Key, EndpointId = endpointId }, "linux", ClientVersion.Current);

    public async ValueTask DisposeAsync() {
        // Stopped at once, dropping live connections, as a crashed or restarted server would.
        await _app.StopAsync(new CancellationToken(canceled: true));
        await _app.DisposeAsync();
    }
}
