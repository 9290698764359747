namespace Ixrovik.Contentful.Server.Mounts;

/// <summary>
/// One stored OAuth app: its client id, its secret (null when the stored secret can no longer be
/// read), the revision a change must name, and when it was last saved.
/// </summary>
internal sealed record OAuthAppRecord(string ClientId, string? ClientSecret, int Revision, DateTime UpdatedAtUtc);
