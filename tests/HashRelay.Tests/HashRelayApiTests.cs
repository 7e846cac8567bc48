/*
 * Drives HashRelayApi over real HTTP against a server that each test starts and disposes through
 * StandIn, and once against a fake message handler. The tests cover health and identity, and how
 * failures surface as HashRelayApiException through Status, Error, Raw and IsUnauthorized. They
 * also cover endpoint registration, subscription edits, publishing with deduplication and
 * validation, the newest-first list, and image upload. Because every test starts its own server,
 * no test sees another test's endpoints, notifications or images.
 */
using System.Net;
using HashRelay.Client;
using HashRelay.Contracts;

namespace HashRelay.Tests;

public class HashRelayApiTests {
    [Fact]
    public async Task Health_answers_ok_and_a_version() {
        // Health is called with no key, so that route has to answer without authentication.
        await using StandIn server = await StandIn.StartAsync();
        using HashRelayApi api = server.Api(key: null);

        HealthResponse health = await api.HealthAsync();

        Assert.Equal("ok", health.Status);
        Assert.False(string.IsNullOrWhiteSpace(health.Version));
    }

    [Fact]
    public async Task Me_gives_tenant_and_credential_and_a_bad_key_is_unauthorized() {
        await using StandIn server = await StandIn.StartAsync();
        using HashRelayApi api = server.Api();

        MeResponse me = await api.MeAsync();

        Assert.Equal("Acme Ops", me.Tenant.Name);
        // The slug is the tenant name lowercased, with its space turned into a hyphen.
        Assert.Equal("acme-ops", me.Tenant.Slug);
        Assert.Equal("ci", me.Credential.Label);
        Assert.Equal(CredentialKinds.Api, me.Credential.Kind);
        // Both a wrong key and no key at all must give 401 with the unauthenticated code. The
        // exception's Message must equal the server's error message.
        foreach (string? key in new[] { "wrong", null }) {
            using HashRelayApi refused = server.Api(key);
            HashRelayApiException ex = await Assert.ThrowsAsync<HashRelayApiException>(() => refused.MeAsync());
            Assert.True(ex.IsUnauthorized);
            Assert.Equal(ErrorCodes.Unauthenticated, ex.Error?.Code);
            Assert.Equal(ex.Error?.Message, ex.Message);
        }
    }

    [Fact]
    public async Task A_non_json_error_body_leaves_Error_null_and_keeps_Raw() {
        using HttpClient http = new(new HtmlErrorHandler());
        using HashRelayApi api = new(new Uri("http://127.0.0.1:9/"), "key", http);

        // The handler answers every request with 502 and an HTML body, so the address and port
        // given above are never contacted.
        HashRelayApiException ex = await Assert.ThrowsAsync<HashRelayApiException>(() => api.MeAsync());

        Assert.Equal(HttpStatusCode.BadGateway, ex.Status);
        // A body that is not JSON leaves Error null, while Raw keeps the text as it was received.
        Assert.Null(ex.Error);
        Assert.Equal("<html>Bad gateway</html>", ex.Raw);
        Assert.False(ex.IsUnauthorized);
    }

    private sealed class HtmlErrorHandler : HttpMessageHandler {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadGateway) {
                Content = new StringContent("<html>Bad gateway</html>"),
            });
    }

    [Fact]
    public async Task Registered_endpoints_are_listed_and_an_overlong_id_is_refused() {
        await using StandIn server = await StandIn.StartAsync();
        using HashRelayApi api = server.Api();

        EndpointInfo a = await api.RegisterEndpointAsync("ep-a", new RegisterEndpointRequest("Box A", "linux", "1.2.3"));
        await api.RegisterEndpointAsync("ep-b", new RegisterEndpointRequest(null, null, null));
        IReadOnlyList<EndpointInfo> all = await api.EndpointsAsync();

        // An endpoint registered over HTTP has no hub connection, so Online is false.
        Assert.Equal(("ep-a", "Box A", "linux", "1.2.3", false), (a.EndpointId, a.Name, a.Platform, a.AgentVersion, a.Online));
        // Order() makes the check independent of the order the server lists endpoints in.
        Assert.Equal(["ep-a", "ep-b"], all.Select(e => e.EndpointId).Order());
        // With a null name, the endpoint is named after its id.
        Assert.Equal("ep-b", all.Single(e => e.EndpointId == "ep-b").Name);
        // An id one character over the limit is refused with 400 and a detail keyed by
        // "endpointId".
        HashRelayApiException ex = await Assert.ThrowsAsync<HashRelayApiException>(() =>
            api.RegisterEndpointAsync(new string('x', Limits.EndpointIdMax + 1), new RegisterEndpointRequest(null, null, null)));
        Assert.Equal(HttpStatusCode.BadRequest, ex.Status);
        Assert.Equal(ErrorCodes.Validation, ex.Error?.Code);
        Assert.True(ex.Error?.Details?.ContainsKey("endpointId"));
    }

    [Fact]
    public async Task Subscriptions_are_replaced_added_removed_and_read_over_http() {
        await using StandIn server = await StandIn.StartAsync();
        using HashRelayApi api = server.Api();
        await api.RegisterEndpointAsync("ep", new RegisterEndpointRequest(null, null, null));

        // Replace, add and remove each return the normalized list. "#Builds" becomes "builds",
        // adding "#CI" does not duplicate "ci", and new tags are appended at the end.
        Assert.Equal(["builds", "ci"], (await api.ReplaceSubscriptionsAsync("ep", ["#Builds", "ci"])).Tags);
        Assert.Equal(["builds", "ci", "deploy"], (await api.AddSubscriptionsAsync("ep", ["deploy", "#CI"])).Tags);
        // Removal also matches after normalizing, so "#ci" removes "ci".
        Assert.Equal(["builds", "deploy"], (await api.RemoveSubscriptionsAsync("ep", ["#ci"])).Tags);
        SubscriptionsResponse read = await api.GetSubscriptionsAsync("ep");
        Assert.Equal("ep", read.EndpointId);
        Assert.Equal(["builds", "deploy"], read.Tags);

        // A tag containing a space is refused with 400, and an unknown endpoint id gives 404 with
        // the not-found code.
        HashRelayApiException bad = await Assert.ThrowsAsync<HashRelayApiException>(() => api.AddSubscriptionsAsync("ep", ["no good"]));
        Assert.Equal(HttpStatusCode.BadRequest, bad.Status);
        HashRelayApiException missing = await Assert.ThrowsAsync<HashRelayApiException>(() => api.GetSubscriptionsAsync("nobody"));
        Assert.Equal(HttpStatusCode.NotFound, missing.Status);
        Assert.Equal(ErrorCodes.NotFound, missing.Error?.Code);
    }

    [Fact]
    public async Task Publish_queues_for_offline_endpoints_refuses_repeats_and_bad_input_and_lists_newest_first() {
        await using StandIn server = await StandIn.StartAsync();
        using HashRelayApi api = server.Api();
        // This endpoint never connects to the hub, so a publication that matches it is queued
        // instead of delivered live.
        await api.RegisterEndpointAsync("offline", new RegisterEndpointRequest(null, null, null));
        await api.ReplaceSubscriptionsAsync("offline", ["builds"]);
        Guid id = Guid.NewGuid();

        // Only "builds" is subscribed, yet one shared tag is enough for a match. The result still
        // lists both normalized tags.
        PublishResult first = await api.PublishAsync(new PublishRequest(["#Builds", "other"], "First", NotificationId: id));
        // Reusing the NotificationId returns the earlier result marked Duplicate, even though the
        // tag list differs.
        PublishResult again = await api.PublishAsync(new PublishRequest(["builds"], "First", NotificationId: id));
        await api.PublishAsync(new PublishRequest(["builds"], "Second", Url: "https://example.test/2", Priority: "HIGH"));

        // 1 matched, 0 delivered live and 1 queued: queued is matched minus delivered.
        Assert.Equal((id, 1, 0, 1, false), (first.NotificationId, first.MatchedEndpoints, first.DeliveredLive, first.Queued, first.Duplicate));
        Assert.Equal(["builds", "other"], first.Tags);
        Assert.True(again.Duplicate);
        Assert.Equal(id, again.NotificationId);
        // A blank title and an unknown priority are reported together in one response, with one
        // detail key each.
        HashRelayApiException ex = await Assert.ThrowsAsync<HashRelayApiException>(() =>
            api.PublishAsync(new PublishRequest(["builds"], " ", Priority: "urgent")));
        Assert.Equal(ErrorCodes.Validation, ex.Error?.Code);
        Assert.Equal(["priority", "title"], ex.Error!.Details!.Keys.Order());

        // Three publish calls succeeded, but the duplicate added no entry and the refused request
        // added none either. So two entries come back, newest first.
        IReadOnlyList<NotificationSummary> recent = await api.RecentNotificationsAsync(limit: 5);
        Assert.Equal(["Second", "First"], recent.Select(n => n.Title));
        Assert.Equal(("https://example.test/2", "high"), (recent[0].Url, recent[0].Priority));
        // Without a URL the summary's Url is empty rather than null, and a request with no
        // priority reads back as normal.
        Assert.Equal(("", "normal"), (recent[1].Url, recent[1].Priority));
        // The limit caps the number of entries returned.
        Assert.Single(await api.RecentNotificationsAsync(limit: 1));
    }

    [Fact]
    public async Task An_uploaded_image_is_served_at_its_url_and_other_types_are_refused() {
        await using StandIn server = await StandIn.StartAsync();
        using HashRelayApi api = server.Api();
        // These bytes are only a payload; the test checks that they come back from the server
        // unchanged.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];

        // The content type comes from the file extension, and the ! asserts that .png is known.
        // The image URL is then fetched by a plain HttpClient with no key, so serving an image
        // needs no authentication.
        ImageUploadResult up = await api.UploadImageAsync(png, HashRelayApi.ImageContentTypeFor("shot.png")!);
        using HttpClient http = new();
        using HttpResponseMessage served = await http.GetAsync(up.Url);

        Assert.Equal((png.Length, "image/png"), (up.Bytes, up.ContentType));
        Assert.Equal(png, await served.Content.ReadAsByteArrayAsync());
        Assert.Equal("image/png", served.Content.Headers.ContentType?.MediaType);
        // A well-formed but unsupported type reaches the server and is refused as a validation
        // error. A malformed type fails with FormatException instead of HashRelayApiException.
        HashRelayApiException ex = await Assert.ThrowsAsync<HashRelayApiException>(() => api.UploadImageAsync(png, "text/plain"));
        Assert.Equal(ErrorCodes.Validation, ex.Error?.Code);
        await Assert.ThrowsAsync<FormatException>(() => api.UploadImageAsync(png, "not a type"));
    }

    /// <summary>
    /// Only the extension decides the type, in either case. An unknown extension, or no extension
    /// at all, gives null.
    /// </summary>
    [Theory]
    [InlineData("shot.png", "image/png")]
    [InlineData("/tmp/Photo.JPG", "image/jpeg")]
    [InlineData("a.jpeg", "image/jpeg")]
    [InlineData("notes.txt", null)]
    [InlineData("README", null)]
    public void ImageContentTypeFor_matches_extension_only(string path, string? expected)
        => Assert.Equal(expected, HashRelayApi.ImageContentTypeFor(path));
}
