using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>
/// How a mount writes and reads, and where its content lives.
/// </summary>
public sealed record MountSettingsFacts(
    string WriteAttribution, string ReadAccessMode, bool ReadPolicyEnforced,
    IReadOnlyDictionary<string, object?> Location)
{
    public const string ServiceWrites = "Service";
    public const string LinkedUserWrites = "LinkedUser";
    public const string ServiceGrantReads = "serviceGrant";
    public const string LinkedUserReads = "linkedUserLink";
}

/// <summary>
/// A mount's reads and writes at a glance.
/// </summary>
public sealed record MountSettingsSummary(
    string MountKey, string ProviderKind, string DescriptorId, string Owner, bool ReadOnly,
    string ActivationStatus, string? InactiveReason,
    string? WriteAttribution, string? ReadAccessMode, bool ReadPolicyEnforced,
    string? StoreId, int MountRevision, int StateRevision)
{
    public const string ConfigurationOwner = "configuration";
    public const string SettingsOwner = "userInterface";
    public const string Applying = "applying";

    /// <summary>
    /// Location entries are serialized as top-level properties beside the summary fields, so a key
    /// equal to a field name would clash; keys compare ordinally.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, object?> Location { get; init; } =
        new(StringComparer.Ordinal);
}

/// <summary>
/// One mount's settings response and the proof of the state it was read from.
/// </summary>
public sealed record MountSettingsTarget<TSettings>(
    MountSettingsSummary Summary,
    ContentMountSnapshot Snapshot,
    TSettings Settings) where TSettings : class;

/// <summary>
/// Prepares connection changes for one provider's mount settings.
/// </summary>
public abstract class MountSettingsRoutes<TSettings, TRequest> : IMountSettingsRoutes<TSettings, TRequest>
    where TSettings : class
    where TRequest : IMountConnectionRequest
{
    protected MountSettingsRoutes(string provider, string cmsName)
    {
        // Both names appear in every refusal message and in the mount identity, so blank values
        // are rejected at construction.
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        ArgumentException.ThrowIfNullOrWhiteSpace(cmsName);
        Provider = provider;
        CmsName = cmsName;
    }

    protected string Provider { get; }
    protected string CmsName { get; }

    public virtual Task<IReadOnlyDictionary<string, object?>> DescribeAsync(
        HttpContext context, bool requiresSql) =>
        Task.FromResult(Nothing);

    public async Task<MountSettingsChange<TSettings>> PrepareAsync(
        HttpContext context,
        MountSettings<TSettings> settings,
        MountSettingsTarget<TSettings> target,
        TRequest request)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(target);
        var mount = MountIdentity.Of(Provider, target.Summary.MountKey);
        // ReadForm signals an invalid form by a null connection, not by the problem list, so
        // problems alone never stop the change.
        var (connection, problems) = ReadForm(mount, request, target.Settings);
        if (connection is null)
            return MountSettingsChange<TSettings>.Refused(
                MountSettingsAnswers.InvalidSettings(CmsName, problems));
        // Declared outside the try so the exception filter can capture the refusal code for use in
        // the handler.
        string? code = null;
        try
        {
            return await ConnectAsync(context, mount, target, connection).ConfigureAwait(false);
        }
        catch (Exception exception) when ((code = RefusalCodeOf(exception)) is not null)
        {
            var siteMountKey = SiteMountKeyOf(exception);
            // A site mount key that fails MountKey.IsValid is ignored and the refusal falls back
            // to a plain 422, so a malformed key is never echoed as another mount.
            return siteMountKey is not null && MountKey.IsValid(siteMountKey)
                ? MountSettingsChange<TSettings>.SetUpForAnotherMountKey(
                    CmsName, siteMountKey, code, exception.Message)
                : Refused(422, code, exception.Message);
        }
    }

    /// <summary>Reads the form and reports its problems — null connection means the form was filled in wrongly.</summary>
    protected abstract (TSettings? Connection, IReadOnlyList<MountSettingsProblem> Problems) ReadForm(
        MountIdentity mount, TRequest request, TSettings current);

    /// <summary>
    /// <paramref name="target"/> is the mount being prepared, carrying the settings the caller read.
    /// </summary>
    protected abstract Task<MountSettingsChange<TSettings>> ConnectAsync(
        HttpContext context, MountIdentity mount, MountSettingsTarget<TSettings> target,
        TSettings connection);

    public abstract object? PublicConnection(MountSettingsTarget<TSettings> target);

    /// <summary>Names the error code behind a refusal, or null when the exception is not one.</summary>
    protected abstract string? RefusalCodeOf(Exception exception);

    /// <summary>
    /// The mount key a refusal says the site already stores elsewhere, when there is one — the refusal then surfaces as set up for another mount key.
    /// </summary>
    protected virtual string? SiteMountKeyOf(Exception exception) => null;

    protected MountSettingsChange<TSettings> Refused(int status, string? code, string message) =>
        MountSettingsChange<TSettings>.Refused(
            MountSettingsAnswers.Refused(CmsName, status, code, message));

    /// <summary>
    /// One shared empty dictionary serves every DescribeAsync call that does not override it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object?> Nothing =
        new Dictionary<string, object?>();
}

/// <summary>
/// Allows service reads of one mount's content under one store.
/// </summary>
internal sealed class MountSettingsReadGrantTargets<TSettings>(
    MountSettings<TSettings> settings) : IServiceReadGrantTargets
    where TSettings : class
{
    public string Provider => settings.Provider;
    public string CmsName => settings.CmsName;

    public async Task<ServiceReadGrantTarget> ResolveAsync(
        string mountKey, CancellationToken cancellationToken)
    {
        var summary = (await settings.ResolveAsync(mountKey, cancellationToken)
            .ConfigureAwait(false)).Summary;
        // A null StoreId means the mount is not connected; this is checked before the read mode so
        // an unconnected mount reports that first.
        if (summary.StoreId is null)
            throw new InvalidOperationException(
                $"{CmsName} mount '{summary.MountKey}' is not connected.");
        // Only the exact, case-sensitive serviceGrant mode takes grants; any other mode, including
        // null, is refused.
        if (!string.Equals(
            summary.ReadAccessMode, MountSettingsFacts.ServiceGrantReads, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"{CmsName} mount '{summary.MountKey}' reads with each person's own {CmsName} account; it takes no service-read grants.");
        // StoreId is non-null here, having passed the check above.
        return new ServiceReadGrantTarget(summary, summary.StoreId);
    }

    public async Task<ServiceReadGrantTarget> RequireExactAsync(
        string mountKey, int expectedMountRevision, string expectedStoreId,
        CancellationToken cancellationToken)
    {
        // Resolving first applies the connection and read-mode checks, so a mount that stopped
        // taking grants fails before the revision or store comparisons.
        var target = await ResolveAsync(mountKey, cancellationToken).ConfigureAwait(false);
        // The cast relies on ResolveAsync always building the target from a MountSettingsSummary.
        var summary = (MountSettingsSummary)target.Summary;
        // A stale revision is reported with the current one, so the caller can reread and retry
        // instead of overwriting newer settings.
        if (summary.MountRevision != expectedMountRevision)
            throw new MountRevisionConflictException(summary.MountRevision);
        // Even at the expected revision, a different store refuses the change, so a grant is never
        // moved to a store the caller did not name.
        if (!string.Equals(target.StoreId, expectedStoreId, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"{CmsName} mount '{summary.MountKey}' serves another store now; no read grant was changed.");
        return target;
    }
}
