namespace Ixrovik.Server.Security.SignIn.Connectors;

/// <summary>
/// The installations the host's connector mounts serve, one registry shared by every connector integration:
/// each integration registers it with <c>TryAddSingleton</c>, so the first registration is the one all share.
/// </summary>
public sealed class MountServedInstallations
{
}
