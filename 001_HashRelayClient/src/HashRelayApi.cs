/*
 * Typed client for the relay server's HTTP API. Each public method sends one request through a
 * single HttpClient, resolving a relative path against the base address set in the constructor. It
 * then hands the response to ReadAsync, which returns the deserialized payload or throws
 * HashRelayApiException with the status, any parsed error envelope and the raw body. Requests and
 * responses share web-default JSON options, and Dispose releases the HttpClient only when this
 * instance created it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using HashRelay.Contracts;

namespace HashRelay.Client;

/// <summary>Thrown when the server returns an error envelope instead of a success payload.</summary>
public sealed class HashRelayApiException : Exception {
    public HttpStatusCode Status { get; }
    public ApiError? Error { get; }
    /// <summary>
    /// Raw keeps the unparsed response body, so a failure whose body was not a valid error envelope
    /// still carries the server's text.
    /// </summary>
    public string? Raw { get; }

    /// <summary>
    /// The message is the error envelope's, else the HTTP status.
    /// </summary>
    public HashRelayApiException(HttpStatusCode status, ApiError? error, string? raw)
        : base(error?.Message ?? $"HTTP {(int)status} {status}") {
        Status = status;
        Error = error;
        Raw = raw;
    }

    /// <summary>
    /// True for both 401 and 403, so callers treat a missing key and a rejected key alike.
    /// </summary>
    public bool IsUnauthorized =>
        Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
}

/// <summary>Typed access to the HashRelay HTTP API.</summary>
public sealed class HashRelayApi : IDisposable {
    /// <summary>
    /// Web defaults mean camelCase names on write and case-insensitive property matching on read,
    /// for both requests and responses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    public HashRelayApi(Uri server, string? apiKey, HttpClient? http = null, string? userAgent = null) {
        // Ownership is recorded before the fallback below, so Dispose later disposes only a client
        // created here, never one passed in.
        _ownsHttp = http is null;
        _http = http ?? new HttpClient(new SocketsHttpHandler {
            // Reused sockets go stale behind idle-timeouts on proxies and NAT devices,
            // so connections are recycled.
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        });
        // A passed-in client is reconfigured too: its base address, 20-second per-request timeout
        // and User-Agent are overwritten, so it must not have sent a request yet, as HttpClient
        // rejects changing BaseAddress and Timeout after its first request.
        _http.BaseAddress = server;
        _http.Timeout = TimeSpan.FromSeconds(20);
        _http.DefaultRequestHeaders.UserAgent.Clear();
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent ?? $"hashrelay-client/{ClientVersion.Current}");
        // A null or blank key leaves the Authorization header untouched, so a freshly created
        // client sends requests without credentials.
        if (!string.IsNullOrWhiteSpace(apiKey))
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
    }

    public Task<HealthResponse> HealthAsync(CancellationToken ct = default)
        => GetAsync<HealthResponse>("healthz", ct);

    public Task<MeResponse> MeAsync(CancellationToken ct = default)
        => GetAsync<MeResponse>("api/v1/me", ct);

    public async Task<PublishResult> PublishAsync(PublishRequest request, CancellationToken ct = default) {
        using HttpResponseMessage res = await _http.PostAsJsonAsync("api/v1/notifications", request, Json, ct);
        return await ReadAsync<PublishResult>(res, ct);
    }

    public async Task<ImageUploadResult> UploadImageAsync(ReadOnlyMemory<byte> bytes, string contentType, CancellationToken ct = default) {
        using ReadOnlyMemoryContent content = new(bytes);
        // The caller-supplied type, for example from ImageContentTypeFor, becomes the body's
        // Content-Type, and the bytes are sent as they are.
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        using HttpResponseMessage res = await _http.PostAsync("api/v1/images", content, ct);
        return await ReadAsync<ImageUploadResult>(res, ct);
    }

    /// <summary>
    /// Matches the extension case-insensitively: "photo.JPG" gives image/jpeg, while an unlisted or
    /// missing extension gives null and leaves the caller to reject the file.
    /// </summary>
    public static string? ImageContentTypeFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        _ => null,
    };

    /// <summary>
    /// limit goes into the query string unchecked, so any range limit is applied only by the
    /// server.
    /// </summary>
    public Task<IReadOnlyList<NotificationSummary>> RecentNotificationsAsync(int limit = 20, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<NotificationSummary>>($"api/v1/notifications?limit={limit}", ct);

    public Task<IReadOnlyList<EndpointInfo>> EndpointsAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<EndpointInfo>>("api/v1/endpoints", ct);

    /// <summary>
    /// The endpoint id is escaped as a single path segment, so an id containing '/' or '?' cannot
    /// change the route.
    /// </summary>
    public async Task<EndpointInfo> RegisterEndpointAsync(string endpointId, RegisterEndpointRequest request, CancellationToken ct = default) {
        using HttpResponseMessage res = await _http.PutAsJsonAsync($"api/v1/endpoints/{Uri.EscapeDataString(endpointId)}", request, Json, ct);
        return await ReadAsync<EndpointInfo>(res, ct);
    }

    public Task<SubscriptionsResponse> GetSubscriptionsAsync(string endpointId, CancellationToken ct = default)
        => GetAsync<SubscriptionsResponse>($"api/v1/endpoints/{Uri.EscapeDataString(endpointId)}/subscriptions", ct);

    /// <summary>
    /// Replace sends PUT and Add sends POST with the same body shape, and the tag sequence is
    /// materialized once with ToList before serialization.
    /// </summary>
    public async Task<SubscriptionsResponse> ReplaceSubscriptionsAsync(string endpointId, IEnumerable<string> tags, CancellationToken ct = default) {
        using HttpResponseMessage res = await _http.PutAsJsonAsync(
            $"api/v1/endpoints/{Uri.EscapeDataString(endpointId)}/subscriptions",
            new SubscriptionsRequest(tags.ToList()), Json, ct);
        return await ReadAsync<SubscriptionsResponse>(res, ct);
    }

    public async Task<SubscriptionsResponse> AddSubscriptionsAsync(string endpointId, IEnumerable<string> tags, CancellationToken ct = default) {
        using HttpResponseMessage res = await _http.PostAsJsonAsync(
            $"api/v1/endpoints/{Uri.EscapeDataString(endpointId)}/subscriptions",
            new SubscriptionsRequest(tags.ToList()), Json, ct);
        return await ReadAsync<SubscriptionsResponse>(res, ct);
    }

    public async Task<SubscriptionsResponse> RemoveSubscriptionsAsync(string endpointId, IEnumerable<string> tags, CancellationToken ct = default) {
        // Tags travel as repeated query parameters: ["a b", "c"] becomes tags=a%20b&tags=c. An
        // empty sequence leaves the query empty, so the URL ends in a bare '?'.
        string query = string.Join("&", tags.Select(t => "tags=" + Uri.EscapeDataString(t)));
        using HttpResponseMessage res = await _http.DeleteAsync(
            $"api/v1/endpoints/{Uri.EscapeDataString(endpointId)}/subscriptions?{query}", ct);
        return await ReadAsync<SubscriptionsResponse>(res, ct);
    }

    /// <summary>
    /// Paths here have no leading slash, so they append to the base address instead of replacing
    /// its path. ServerUri's trailing slash keeps that working.
    /// </summary>
    private async Task<T> GetAsync<T>(string path, CancellationToken ct) {
        using HttpResponseMessage res = await _http.GetAsync(path, ct);
        return await ReadAsync<T>(res, ct);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage res, CancellationToken ct) {
        // The body is read before the status check so that a failure can keep it as Raw.
        string body = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode) {
            ApiError? error = null;
            // A non-JSON error body is tolerated. In that case error stays null and the exception
            // message falls back to, for example, "HTTP 502 BadGateway".
            try { error = JsonSerializer.Deserialize<ApiError>(body, Json); }
            catch (JsonException) { }
            throw new HashRelayApiException(res.StatusCode, error, body);
        }
        // A success body of literal null also throws, with no envelope. Malformed success JSON
        // surfaces as JsonException rather than HashRelayApiException.
        return JsonSerializer.Deserialize<T>(body, Json)
            ?? throw new HashRelayApiException(res.StatusCode, null, body);
    }

    public void Dispose() {
        if (_ownsHttp)
            _http.Dispose();
    }
}
