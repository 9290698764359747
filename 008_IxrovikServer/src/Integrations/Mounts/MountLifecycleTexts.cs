namespace Ixrovik.Integrations.Mounts;

/// <summary>
/// The messages a CMS mount's lifecycle shows (health details and refusals), worded for one
/// CMS and what it calls the thing a mount connects to (a Contentful space, an Umbraco site).
/// </summary>
public sealed class MountLifecycleTexts
{
    private MountLifecycleTexts(string cmsName, string noun, string initial)
    {
        CmsName = cmsName;
        Initial = initial;
        Retired = $"The {cmsName} {noun} this request started on was disconnected or replaced. Try again.";
        Changing = $"The {cmsName} {noun} connection is changing. Try again in a moment.";
        ResyncRequired = $"The {cmsName} {noun} has to be read again before it can be used.";
        Configured = $"Connected to the {cmsName} {noun} set in the host's configuration.";
        Connected = $"Connected to the {cmsName} {noun}.";
        Reloading = $"The {cmsName} {noun} connection changed and is being loaded again.";
        ReloadFailed = $"The changed {cmsName} {noun} connection could not be loaded.";
        SetupRequired = initial;
        Loading = $"The {cmsName} {noun} connection is being loaded.";
        ConfiguredLoadFailed = $"The {cmsName} {noun} set in the host's configuration could not be loaded.";
        CommittedLoadFailed = $"The saved {cmsName} {noun} connection could not be loaded.";
        RequiresDatabase = $"A {cmsName} {noun} connected in Settings needs the Ixrovik database.";
    }

    public string CmsName { get; }

    /// <summary>The detail of a mount that has no connection yet: how to connect one.</summary>
    public string Initial { get; }

    public string Retired { get; }

    public string Changing { get; }

    public string ResyncRequired { get; }

    public string Configured { get; }

    public string Connected { get; }

    public string Reloading { get; }

    public string ReloadFailed { get; }

    /// <summary>The detail of a mount whose connection was removed: how to connect one again.</summary>
    public string SetupRequired { get; }

    public string Loading { get; }

    public string ConfiguredLoadFailed { get; }

    public string CommittedLoadFailed { get; }

    public string RequiresDatabase { get; }

    public static MountLifecycleTexts For(string cmsName, string noun, string connectHint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cmsName);
        ArgumentException.ThrowIfNullOrWhiteSpace(noun);
        return new MountLifecycleTexts(cmsName, noun, connectHint);
    }
}
