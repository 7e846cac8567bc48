using System;
using System.Collections.Generic;

namespace HashRelay.Contracts;

/// <summary>
/// One notification as delivered to a device.
/// </summary>
public sealed record NotificationMessage(
    Guid NotificationId,
    Guid TenantId,
    IReadOnlyList<string> Tags,
    string Title,
    string? Body,
    DateTimeOffset PublishedAtUtc,
    Guid DeliveryId,
    string? Url,
    string Priority,
    string? TenantName,
    bool Replayed,
    // Rich publishing: optional image asset URL, detail page URL, and whether body/detail render markdown.
    string? ImageUrl = null,
    string? DetailUrl = null,
    bool Rich = false);
