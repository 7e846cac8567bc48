namespace HashRelay.Client;

/// <summary>Surfaced in the <c>User-Agent</c> header.</summary>
public static class ClientVersion {
    /// <summary>
    /// Three parts, for example 1.4.2; "0.0.0" when the assembly carries no version.
    /// </summary>
    public static string Current { get; } =
        typeof(ClientVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
