namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>An administrator's link of a person to a CMS user: the user's name, and whether to take the user from
/// people who hold it now.</summary>
public sealed record MountPersonLinkRequest(string? Username, bool Replace);
