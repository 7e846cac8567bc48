/*
 * Tests the client's config store inside a fresh temporary folder for each test. The constructor
 * points HASHRELAY_HOME at that folder, and Dispose clears the variable and deletes the folder.
 * The first test checks that the store's file lands there.
 */
using HashRelay.Client;

namespace HashRelay.Tests;

public sealed class ConfigStoreTests : IDisposable {
    /// <summary>
    /// A new GUID for each test instance gives every test its own folder.
    /// </summary>
    private readonly string _home = Path.Combine(Path.GetTempPath(), "hashrelay-test-" + Guid.NewGuid().ToString("n"));

    public ConfigStoreTests() => Environment.SetEnvironmentVariable("HASHRELAY_HOME", _home);

    public void Dispose() {
        Environment.SetEnvironmentVariable("HASHRELAY_HOME", null);
        if (Directory.Exists(_home))
            Directory.Delete(_home, recursive: true);
    }

    [Fact]
    public void Save_then_Load_round_trips_under_HASHRELAY_HOME() {
        RelayConfig config = new() {
            Server = "http://127.0.0.1:5080",
            ApiKey = "key",
            TenantName = "Acme Ops",
            TenantSlug = "acme-ops",
            KeyLabel = "ci",
            LoggedInAt = new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero),
        };
        ConfigStore.Save(config);

        Assert.Equal(Path.Combine(_home, "config.json"), ConfigStore.FilePath);
        Assert.True(ConfigStore.Exists);
        RelayConfig loaded = ConfigStore.Load();
        Assert.Equal(config.Server, loaded.Server);
        Assert.Equal(config.ApiKey, loaded.ApiKey);
        // EndpointId and DeviceName are not set here, so these lines check that whatever values
        // Save wrote are read back unchanged.
        Assert.Equal(config.EndpointId, loaded.EndpointId);
        Assert.Equal(config.DeviceName, loaded.DeviceName);
        Assert.Equal(config.TenantSlug, loaded.TenantSlug);
        Assert.Equal(config.KeyLabel, loaded.KeyLabel);
        Assert.Equal(config.LoggedInAt, loaded.LoggedInAt);
        Assert.True(loaded.IsLoggedIn);
        // The server string has no trailing slash, yet ServerUri ends with one.
        Assert.Equal(new Uri("http://127.0.0.1:5080/"), loaded.ServerUri);
    }

    [Fact]
    public void Malformed_or_missing_file_gives_defaults() {
        Directory.CreateDirectory(_home);
        // The folder has to exist before the broken file can be written there. Load then returns
        // defaults instead of throwing.
        File.WriteAllText(ConfigStore.FilePath, "{ not json");
        RelayConfig malformed = ConfigStore.Load();
        Assert.Null(malformed.ApiKey);
        Assert.False(malformed.IsLoggedIn);
        Assert.Equal(RelayConfig.DefaultServer, malformed.Server);

        ConfigStore.Delete();
        Assert.False(ConfigStore.Exists);
        // After Delete, Load builds a new config whose EndpointId differs from the earlier
        // default, so a default id is not a fixed value.
        Assert.NotEqual(malformed.EndpointId, ConfigStore.Load().EndpointId);
    }
}
