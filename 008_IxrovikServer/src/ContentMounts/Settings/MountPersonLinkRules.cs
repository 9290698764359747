namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>
/// What a CMS's person-link endpoints judge a link by: the CMS's name for sentences, the provider the
/// links are vaulted under, and which users may be named, with the rule spelled out for a refusal.
/// </summary>
public sealed class MountPersonLinkRules
{
    /// <summary>The CMS's name, for sentences.</summary>
    public required string Cms { get; init; }

    /// <summary>The provider the vault keeps the links under.</summary>
    public required string Provider { get; init; }

    /// <summary>Whether a name is one of the CMS's users at all, before the CMS is asked.</summary>
    public required Func<string, bool> IsUser { get; init; }

    /// <summary>The rule <see cref="IsUser"/> applies, told to a caller whose name it refuses.</summary>
    public required string UserRule { get; init; }
}
