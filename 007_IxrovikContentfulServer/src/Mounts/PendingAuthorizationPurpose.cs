namespace Ixrovik.Contentful.Server.Mounts;

/// <summary>
/// What a pending Contentful authorization is for, as its attempt records it: connecting a mount,
/// or linking a person's own Contentful account.
/// </summary>
internal static class PendingAuthorizationPurpose
{
    public const string Connect = "connect";
    public const string Link = "link";
}
