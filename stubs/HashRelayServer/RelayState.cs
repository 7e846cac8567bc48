// Stand-in for the HashRelay server: the tenant's endpoints, notifications, deliveries and images, in memory.
using HashRelay.Contracts;
using Microsoft.AspNetCore.SignalR;

namespace HashRelay.StandIn;

public sealed class RelayState {
    public sealed class Endpoint {
        public required string Id;
        public required string Name;
        public string? Platform;
        public string? AgentVersion;
        public List<string> Tags = [];
        public Dictionary<string, HubCallerContext> Connections = [];
        public Dictionary<Guid, NotificationMessage> Pending = [];

        public EndpointInfo Info() => new(Id, Name, Platform, AgentVersion, Tags.ToList(), Connections.Count > 0);
    }

    private sealed record Published(PublishRequest Request, PublishResult Result, string Priority) {
        public int Delivered;
    }

    public string ApiKey { get; }
    public bool Revoked { get; set; }
    public TenantInfo Tenant { get; }
    public CredentialInfo Credential { get; }
    public static string Version { get; } = typeof(RelayState).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private readonly Dictionary<string, Endpoint> _endpoints = [];
    private readonly List<Published> _notifications = [];
    private readonly Dictionary<string, (byte[] Bytes, string Type)> _images = [];

    public RelayState(IConfiguration config) {
        ApiKey = config["ApiKey"] ?? "";
        string name = config["TenantName"] ?? "local";
        Tenant = new TenantInfo(Guid.NewGuid(), name, name.ToLowerInvariant().Replace(' ', '-'));
        Credential = new CredentialInfo(Guid.NewGuid(), CredentialKinds.Api, config["KeyLabel"] ?? "default", Scopes.All);
    }

    public object Sync { get; } = new();

    /// <summary>Null when the endpoint is valid; else the bad field and its message.</summary>
    public static Dictionary<string, string[]>? CheckEndpoint(string id, string? name) {
        if (id.Length is 0 or > Limits.EndpointIdMax)
            return new() { ["endpointId"] = [$"1 to {Limits.EndpointIdMax} characters."] };
        if (name?.Length > Limits.DeviceNameMax)
            return new() { ["name"] = [$"At most {Limits.DeviceNameMax} characters."] };
        return null;
    }

    /// <summary>Creates or updates the endpoint; call inside Sync after CheckEndpoint.</summary>
    public Endpoint Upsert(string id, string? name, string? platform, string? agentVersion) {
        if (!_endpoints.TryGetValue(id, out Endpoint? ep))
            _endpoints[id] = ep = new Endpoint { Id = id, Name = id };
        ep.Name = name ?? id;
        ep.Platform = platform;
        ep.AgentVersion = agentVersion;
        return ep;
    }

    public Endpoint? Find(string id) => _endpoints.GetValueOrDefault(id);

    public List<EndpointInfo> Endpoints() => _endpoints.Values.Select(e => e.Info()).ToList();

    public Endpoint? ByConnection(string connectionId)
        => _endpoints.Values.FirstOrDefault(e => e.Connections.ContainsKey(connectionId));

    public List<HubCallerContext> AllConnections() => _endpoints.Values.SelectMany(e => e.Connections.Values).ToList();

    /// <summary>Validation errors by field, empty when the request can be published.</summary>
    public static Dictionary<string, string[]> Check(PublishRequest r, out IReadOnlyList<string> tags, out string priority) {
        Dictionary<string, string[]> bad = [];
        tags = [];
        try {
            tags = Tags.NormalizeAll(r.Tags ?? []);
            if (tags.Count is 0 or > Tags.MaxPerPublication)
                bad["tags"] = [$"1 to {Tags.MaxPerPublication} tags."];
        } catch (ArgumentException ex) {
            bad["tags"] = [ex.Message];
        }
        if (string.IsNullOrWhiteSpace(r.Title))
            bad["title"] = ["Required."];
        void Max(string field, string? value, int max) {
            if (value?.Length > max)
                bad[field] = [$"At most {max} characters."];
        }
        Max("title", r.Title, Limits.TitleMax);
        Max("body", r.Body, Limits.BodyMax);
        Max("url", r.Url, Limits.UrlMax);
        Max("markdown", r.Markdown, Limits.MarkdownMax);
        Max("diagram", r.Diagram, Limits.DiagramMax);
        if (!Priorities.TryNormalize(r.Priority, out priority))
            bad["priority"] = [$"One of {string.Join(", ", Priorities.All)}."];
        return bad;
    }

    /// <summary>
    /// Records the notification and a pending delivery for each matched endpoint; returns the result and
    /// the messages to send now to live connections. Call inside Sync after Check.
    /// </summary>
    public PublishResult Publish(PublishRequest r, IReadOnlyList<string> tags, string priority, List<(string Connection, NotificationMessage Message)> live) {
        Guid id = r.NotificationId ?? Guid.NewGuid();
        Published? earlier = _notifications.FirstOrDefault(n => n.Result.NotificationId == id);
        if (earlier is not null)
            return earlier.Result with { Duplicate = true };
        DateTimeOffset now = DateTimeOffset.UtcNow;
        List<Endpoint> matched = _endpoints.Values.Where(e => e.Tags.Intersect(tags).Any()).ToList();
        int delivered = 0;
        foreach (Endpoint ep in matched) {
            NotificationMessage m = new(id, Tenant.Id, tags, r.Title, r.Body, now, Guid.NewGuid(), r.Url, priority,
                Tenant.Name, false, r.ImageUrl, null, r.Markdown is not null);
            ep.Pending[m.DeliveryId] = m;
            if (ep.Connections.Count > 0)
                delivered++;
            live.AddRange(ep.Connections.Keys.Select(c => (c, m)));
        }
        PublishResult result = new(id, now, tags, r.Title, matched.Count, delivered, matched.Count - delivered, false, null, r.ImageUrl);
        _notifications.Add(new Published(r, result, priority));
        return result;
    }

    public void Ack(Guid deliveryId) {
        foreach (Endpoint ep in _endpoints.Values) {
            if (ep.Pending.Remove(deliveryId, out NotificationMessage? m)) {
                Published? n = _notifications.FirstOrDefault(p => p.Result.NotificationId == m.NotificationId);
                if (n is not null)
                    n.Delivered++;
            }
        }
    }

    public List<NotificationSummary> Recent(int limit) => _notifications.AsEnumerable().Reverse().Take(limit)
        .Select(n => new NotificationSummary(n.Result.NotificationId, n.Result.Tags, n.Request.Title, n.Request.Body,
            n.Request.Url ?? "", n.Priority, n.Result.AcceptedAtUtc, n.Result.MatchedEndpoints, n.Delivered,
            n.Request.Markdown is not null, n.Request.Diagram is not null, n.Request.ImageUrl))
        .ToList();

    public string AddImage(byte[] bytes, string type) {
        string id = Guid.NewGuid().ToString("n");
        _images[id] = (bytes, type);
        return id;
    }

    public (byte[] Bytes, string Type)? Image(string id) => _images.TryGetValue(id, out var img) ? img : null;
}
