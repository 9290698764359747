namespace Ixrovik.Server.Security.SignIn.Connectors;

/// <summary>
/// Where a connector sign-in through one mount is taken, as decided by
/// <see cref="IConnectorSignInTargets.ResolveAsync"/>: either the mount, its revision, store and scope and the
/// capability serving it, or a refusal with its status, code and message.
/// </summary>
internal sealed class ConnectorSignInTarget
{
    /// <summary>
    /// Either a serving capability is set with Status 0, or Serving is null with a refusal status;
    /// the factories keep these apart.
    /// </summary>
    private ConnectorSignInTarget(string? mountKey, int revision, string? storeId, string? scope,
        bool settingsManaged, IConnectorLinkMount? serving, int status, string? code, string? message, Exception? unavailable)
    {
        MountKey = mountKey;
        MountRevision = revision;
        StoreId = storeId;
        Scope = scope;
        SettingsManaged = settingsManaged;
        Serving = serving;
        Status = status;
        Code = code;
        Message = message;
        Unavailable = unavailable;
    }

    /// <summary>The key of the mount the person asked to be signed in through, when they named one.</summary>
    public string? MountKey { get; }

    /// <summary>The revision the mount was read at.</summary>
    public int MountRevision { get; }

    /// <summary>
    /// Set only on resolved targets, as is Scope; the flow and guard use the null-forgiving
    /// operator on that basis.
    /// </summary>
    public string? StoreId { get; }

    public string? Scope { get; }

    /// <summary>Whether the mount's settings are managed from the user interface, so the settling guard re-reads the binding.</summary>
    public bool SettingsManaged { get; }

    /// <summary>The capability whose installation the attempt must reach. Null when the attempt is refused.</summary>
    public IConnectorLinkMount? Serving { get; }

    /// <summary>When positive, the HTTP status the refusal is answered with.</summary>
    public int Status { get; }

    /// <summary>
    /// Null for a NotResolved target, which carries Unavailable instead of a code and message.
    /// </summary>
    public string? Code { get; }

    /// <summary>
    /// Shown to the person on refusal; null when the mount could not be read.
    /// </summary>
    public string? Message { get; }

    /// <summary>Whether a serving capability was found.</summary>
    public bool Resolved => Serving is not null;

    /// <summary>The reason the mount could not be read, when that is why the attempt stopped.</summary>
    public Exception? Unavailable { get; }

    /// <summary>A target the sign-in can be taken to.</summary>
    public static ConnectorSignInTarget Of(string? mountKey, int revision, string? storeId, string? scope, bool settingsManaged, IConnectorLinkMount serving)
        => new(mountKey, revision, storeId, scope, settingsManaged, serving ?? throw new ArgumentNullException(nameof(serving)), 0, null, null, null);

    /// <summary>Where the attempt is refused outright.</summary>
    public static ConnectorSignInTarget Refused(int status, string code, string message) => new(null, 0, null, null, false, null, status, code, message, null);

    /// <summary>
    /// The mount could not be read when it was asked: the attempt stops with a conflict and keeps the reason.
    /// </summary>
    public static ConnectorSignInTarget NotResolved(string mountKey, Exception reason)
        => new(mountKey, 0, null, null, false, null, 409, null, null, reason);
}
