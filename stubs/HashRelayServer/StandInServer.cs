// Stand-in for the HashRelay server: settings, the API key check and the HTTP routes that HashRelayApi calls.
using HashRelay.Contracts;
using Microsoft.AspNetCore.SignalR;

namespace HashRelay.StandIn;

public static class StandInServer {
    /// <summary>Settings: ApiKey, TenantName, KeyLabel, and the usual ASP.NET Core ones such as --urls.</summary>
    public static WebApplication Build(string[] args) {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<RelayState>();
        builder.Services.AddSignalR();
        WebApplication app = builder.Build();
        RelayState state = app.Services.GetRequiredService<RelayState>();
        IHubContext<NotificationHub> hub = app.Services.GetRequiredService<IHubContext<NotificationHub>>();

        app.Use(async (ctx, next) => {
            string path = ctx.Request.Path.Value ?? "";
            string? header = ctx.Request.Headers.Authorization.FirstOrDefault();
            string? key = header?.StartsWith("Bearer ") == true ? header[7..] : ctx.Request.Query["access_token"].FirstOrDefault();
            if (path == "/healthz" || path.StartsWith("/images/") || (key == state.ApiKey && state.ApiKey != "" && !state.Revoked)) {
                await next();
                return;
            }
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await ctx.Response.WriteAsJsonAsync(new ApiError(ErrorCodes.Unauthenticated, "Missing, wrong or revoked API key."));
        });

        app.MapHub<NotificationHub>(HubMethods.Path);

        app.MapGet("/healthz", () => new HealthResponse("ok", RelayState.Version, DateTimeOffset.UtcNow));

        app.MapGet("/api/v1/me", () => new MeResponse(state.Tenant, state.Credential, DateTimeOffset.UtcNow, RelayState.Version));

        app.MapPost("/api/v1/notifications", async (PublishRequest request) => {
            Dictionary<string, string[]> bad = RelayState.Check(request, out IReadOnlyList<string> tags, out string priority);
            if (bad.Count > 0)
                return Invalid(bad);
            List<(string Connection, NotificationMessage Message)> live = [];
            PublishResult result;
            lock (state.Sync)
                result = state.Publish(request, tags, priority, live);
            foreach ((string connection, NotificationMessage message) in live)
                await hub.Clients.Client(connection).SendAsync(HubMethods.NotificationReceived, message);
            return Results.Ok(result);
        });

        app.MapGet("/api/v1/notifications", (int? limit) => {
            lock (state.Sync)
                return state.Recent(limit ?? 20);
        });

        app.MapPost("/api/v1/images", async (HttpRequest request) => {
            string type = request.ContentType?.Split(';')[0].Trim().ToLowerInvariant() ?? "";
            if (!Limits.ImageContentTypes.Contains(type))
                return Invalid(new() { ["contentType"] = [$"One of {string.Join(", ", Limits.ImageContentTypes)}."] });
            using MemoryStream body = new();
            await request.Body.CopyToAsync(body);
            if (body.Length > Limits.ImageMaxBytes)
                return Invalid(new() { ["bytes"] = [$"At most {Limits.ImageMaxBytes} bytes."] });
            string id;
            lock (state.Sync)
                id = state.AddImage(body.ToArray(), type);
            return Results.Ok(new ImageUploadResult(id, $"{request.Scheme}://{request.Host}/images/{id}", body.Length, type));
        });

        app.MapGet("/images/{id}", (string id) => {
            lock (state.Sync)
                return state.Image(id) is { } img ? Results.Bytes(img.Bytes, img.Type) : NotFound(id);
        });

        app.MapGet("/api/v1/endpoints", () => {
            lock (state.Sync)
                return state.Endpoints();
        });

        app.MapPut("/api/v1/endpoints/{id}", (string id, RegisterEndpointRequest request) => {
            if (RelayState.CheckEndpoint(id, request.Name) is { } bad)
                return Invalid(bad);
            lock (state.Sync)
                return Results.Ok(state.Upsert(id, request.Name, request.Platform, request.AgentVersion).Info());
        });

        const string Subscriptions = "/api/v1/endpoints/{id}/subscriptions";
        app.MapGet(Subscriptions, (string id) => ChangeTags(id, null));
        app.MapPut(Subscriptions, (string id, SubscriptionsRequest request)
            => ChangeTags(id, _ => request.Tags ?? []));
        app.MapPost(Subscriptions, (string id, SubscriptionsRequest request)
            => ChangeTags(id, tags => tags.Concat(request.Tags ?? [])));
        app.MapDelete(Subscriptions, (string id, string[]? tags)
            => ChangeTags(id, current => current.Except(Tags.NormalizeAll(tags ?? []))));

        // Reads, or changes and announces, an endpoint's tags; a null change only reads.
        async Task<IResult> ChangeTags(string id, Func<IEnumerable<string>, IEnumerable<string>>? change) {
            List<string> connections;
            SubscriptionsResponse response;
            lock (state.Sync) {
                if (state.Find(id) is not { } ep)
                    return NotFound(id);
                if (change is not null) {
                    try {
                        ep.Tags = Tags.NormalizeAll(change(ep.Tags)).ToList();
                    } catch (ArgumentException ex) {
                        return Invalid(new() { ["tags"] = [ex.Message] });
                    }
                }
                response = new SubscriptionsResponse(ep.Id, ep.Tags.ToList());
                connections = change is null ? [] : ep.Connections.Keys.ToList();
            }
            await hub.Clients.Clients(connections).SendAsync(HubMethods.SubscriptionsChanged, response.Tags);
            return Results.Ok(response);
        }

        app.MapPost("/stub/revoke", async () => {
            List<HubCallerContext> connections;
            lock (state.Sync) {
                state.Revoked = true;
                connections = state.AllConnections();
            }
            foreach (HubCallerContext c in connections) {
                await hub.Clients.Client(c.ConnectionId).SendAsync(HubMethods.CredentialRevoked, "The API key was revoked.");
                c.Abort();
            }
            return Results.NoContent();
        });

        return app;
    }

    private static IResult Invalid(Dictionary<string, string[]> details)
        => Results.Json(new ApiError(ErrorCodes.Validation, "The request is not valid.", null, details), statusCode: StatusCodes.Status400BadRequest);

    private static IResult NotFound(string id)
        => Results.Json(new ApiError(ErrorCodes.NotFound, $"No endpoint or image '{id}'."), statusCode: StatusCodes.Status404NotFound);
}
