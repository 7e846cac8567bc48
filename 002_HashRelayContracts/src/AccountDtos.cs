namespace HashRelay.Contracts;

/// <summary>
/// The tenant a credential or endpoint belongs to; Slug is the URL-safe form of Name.
/// </summary>
public sealed record TenantInfo(Guid Id, string Name, string Slug);

/// <summary>
/// Kind is a <see cref="CredentialKinds"/> value; Scopes come from <see cref="Scopes.All"/>.
/// </summary>
public sealed record CredentialInfo(Guid Id, string Kind, string Label, IReadOnlyList<string> Scopes);
