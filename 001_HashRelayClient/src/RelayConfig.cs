/*
 * Persists the agent's settings as indented JSON in a per-user directory. RelayConfig holds the
 * server, key, endpoint identity and login details. ConfigStore works out where the file lives,
 * loads it leniently, and saves it by writing a temporary file and moving it over the real one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HashRelay.Client;

/// <summary>On-disk state for the relay agent.</summary>
public sealed class RelayConfig {
    public const string DefaultServer = "https://hashrelay.ixdaza.ca";
    public string Server { get; set; } = DefaultServer;
    public string? ApiKey { get; set; }
    /// <summary>
    /// A new 32-hex-digit id is generated for each instance and loading overwrites it from the
    /// file, so the id stays stable only once it has been saved.
    /// </summary>
    public string EndpointId { get; set; } = Guid.NewGuid().ToString("n");
    public string DeviceName { get; set; } = Environment.MachineName;

    public string? TenantName { get; set; }
    public string? TenantSlug { get; set; }
    public string? KeyLabel { get; set; }
    public DateTimeOffset? LoggedInAt { get; set; }

    [JsonIgnore]
    public bool IsLoggedIn => !string.IsNullOrWhiteSpace(ApiKey);

    public Uri ServerUri => new(Server.TrimEnd('/') + "/", UriKind.Absolute);
}

/// <summary>Reads and writes <see cref="RelayConfig"/> in the user profile.</summary>
public static class ConfigStore {
    /// <summary>
    /// Precedence: HASHRELAY_HOME used as given, then the AppData HashRelay folder on Windows,
    /// otherwise a hashrelay folder under XDG_CONFIG_HOME or ~/.config.
    /// </summary>
    public static string Directory {
        get {
            string? overridden = Environment.GetEnvironmentVariable("HASHRELAY_HOME");
            if (!string.IsNullOrWhiteSpace(overridden))
                return overridden;
            if (OperatingSystem.IsWindows())
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HashRelay");
            // $XDG_CONFIG_HOME/hashrelay, else ~/.config/hashrelay
            string? xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string configRoot = string.IsNullOrWhiteSpace(xdg)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config")
                : xdg;
            return Path.Combine(configRoot, "hashrelay");
        }
    }

    public static string FilePath => Path.Combine(Directory, "config.json");
    public static string LogDirectory => Path.Combine(Directory, "logs");

    /// <summary>
    /// Null properties are omitted on write, so an unset key or tenant is absent from the file
    /// rather than written as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static bool Exists => File.Exists(FilePath);

    public static RelayConfig Load() {
        // A missing file and malformed JSON both yield defaults with a fresh endpoint id. I/O
        // errors are not caught.
        if (!File.Exists(FilePath))
            return new RelayConfig();
        try {
            return JsonSerializer.Deserialize<RelayConfig>(File.ReadAllText(FilePath), Json) ?? new RelayConfig();
        } catch (JsonException) {
            return new RelayConfig();
        }
    }

    public static void Save(RelayConfig config) {
        System.IO.Directory.CreateDirectory(Directory);
        // Writing to a temporary file and then moving it over the target means a crash mid-write
        // leaves the previous file intact rather than truncated.
        string tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(config, Json));
        File.Move(tmp, FilePath, overwrite: true);
    }

    public static void Delete() {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }
}
