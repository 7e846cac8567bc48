// The relay agent: logs in with an API key, listens for notifications, publishes them.
using System.Runtime.InteropServices;
using HashRelay.Client;
using HashRelay.Contracts;

// The first argument picks the command; with no arguments it is the empty string, which falls
// through to Usage.
string command = args.FirstOrDefault() ?? "";
try {
    // Arity is checked per command: login needs exactly a server and a key, and publish needs at
    // least one word. Listen takes any number of tags, including none, because args[1..] is then
    // an empty array. Anything else prints usage and exits with 2.
    return command switch {
        "login" when args.Length == 3 => await LoginAsync(args[1], args[2]),
        "listen" => await ListenAsync(args[1..]),
        "publish" when args.Length > 1 => await PublishAsync(args[1..]),
        _ => Usage(),
    };
} catch (HashRelayApiException ex) {
    // Shows the server's error code when the body was parsed, and otherwise the numeric HTTP
    // status. Each field-level detail follows on its own line, and the process exits with 1.
    Console.Error.WriteLine($"Error: {ex.Error?.Code ?? ((int)ex.Status).ToString()}: {ex.Message}");
    foreach ((string field, string[] messages) in ex.Error?.Details ?? new Dictionary<string, string[]>())
        Console.Error.WriteLine($"  {field}: {string.Join(" ", messages)}");
    return 1;
}

static int Usage() {
    Console.Error.WriteLine("usage: RelayAgent login <server> <api-key> | listen [#tag ...] | publish #tag ... title words");
    return 2;
}

// The new server and key are saved only after MeAsync succeeds. If it throws, Save is never
// reached and the config already on disk is left as it was.
static async Task<int> LoginAsync(string server, string apiKey) {
    RelayConfig config = ConfigStore.Load();
    config.Server = server;
    config.ApiKey = apiKey;
    using HashRelayApi api = new(config.ServerUri, config.ApiKey);
    MeResponse me = await api.MeAsync();
    config.TenantName = me.Tenant.Name;
    config.TenantSlug = me.Tenant.Slug;
    config.KeyLabel = me.Credential.Label;
    config.LoggedInAt = DateTimeOffset.UtcNow;
    ConfigStore.Save(config);
    Console.WriteLine($"Logged in to {me.Tenant.Name} ({me.Tenant.Slug}) with key '{me.Credential.Label}'; saved to {ConfigStore.FilePath}");
    return 0;
}

// Returns the stored config only when it counts as logged in; otherwise it prints a hint and
// returns null, so the caller exits with 1.
static RelayConfig? LoggedIn() {
    RelayConfig config = ConfigStore.Load();
    if (config.IsLoggedIn)
        return config;
    Console.Error.WriteLine("Not logged in: run 'login <server> <api-key>' first.");
    return null;
}

static async Task<int> ListenAsync(string[] tags) {
    if (LoggedIn() is not { } config)
        return 1;
    using CancellationTokenSource stop = new();
    // Ctrl+C cancels the token instead of ending the process, so the wait below finishes and await
    // using disposes the listener.
    Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
    await using RelayListener listener = new(config, RuntimeInformation.OSDescription, ClientVersion.Current);
    listener.StateChanged += (state, ex) => Console.WriteLine($"[{state}]{(ex is null ? "" : " " + ex.Message)}");
    listener.Registered += hello => Console.WriteLine($"Registered as {hello.Name}: {Tags.DisplayAll(hello.Subscriptions)}");
    listener.SubscriptionsChanged += list => Console.WriteLine($"Subscriptions: {Tags.DisplayAll(list)}");
    listener.NotificationReceived += m => {
        Console.WriteLine($"[{m.Priority}] {m.Title}  {Tags.DisplayAll(m.Tags)}{(m.Replayed ? "  (replayed)" : "")}");
        if (!string.IsNullOrEmpty(m.Body))
            Console.WriteLine("    " + m.Body);
        // The ack task is discarded, not awaited, so the handler returns without waiting for it.
        _ = listener.AckAsync(m.DeliveryId);
    };
    // On revocation the stored key is cleared and saved, and the wait is cancelled, so listen
    // still ends with 0.
    listener.CredentialRevoked += reason => {
        Console.WriteLine($"Credential revoked: {reason}");
        config.ApiKey = null;
        ConfigStore.Save(config);
        stop.Cancel();
    };
    try {
        await listener.StartAsync(stop.Token);
        // Tags given on the command line are subscribed only after the connection has started.
        // With none given, the existing subscriptions are not touched.
        if (tags.Length > 0)
            Console.WriteLine($"Subscribed: {Tags.DisplayAll(await listener.SubscribeAsync(tags, stop.Token))}");
        // Waits until Ctrl+C or revocation cancels. The filter catches only cancellations of this
        // token, so any other OperationCanceledException still propagates.
        await Task.Delay(Timeout.Infinite, stop.Token);
    } catch (OperationCanceledException) when (stop.IsCancellationRequested) {
    }
    return 0;
}

static async Task<int> PublishAsync(string[] words) {
    if (LoggedIn() is not { } config)
        return 1;
    // Words that look like tags become tags, and all the other words, in order, form the title.
    // For example, "publish #ci build failed" gives the tags [#ci] and the title "build failed".
    List<string> tags = words.Where(Tags.LooksLikeTag).ToList();
    string title = string.Join(' ', words.Where(w => !Tags.LooksLikeTag(w)));
    using HashRelayApi api = new(config.ServerUri, config.ApiKey);
    PublishResult result = await api.PublishAsync(new PublishRequest(tags, title));
    Console.WriteLine($"Published {result.NotificationId}: matched {result.MatchedEndpoints}, delivered {result.DeliveredLive}, queued {result.Queued}");
    return 0;
}
