namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>The states of a mount account link.</summary>
public static class MountAccountLinkStates
{
    /// <summary>
    /// These strings may be serialized as they stand, so renaming one changes the value sent out.
    /// </summary>
    public const string Linkable = "linkable";
    public const string NotUsableNow = "notUsableNow";
    public const string Unknown = "unknown";
    public const string Disconnected = "disconnected";
}
