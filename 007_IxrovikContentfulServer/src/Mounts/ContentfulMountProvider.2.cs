/*
 * Holds two pieces of mount hosting state. ContentfulMountProviderContext ties a mount key to its
 * owner, carrying a definition for configuration-owned mounts and a revision source for
 * user-interface mounts. ContentfulOwnerGenerationReadLease checks and keeps a mount's read
 * dependencies at construction, then guards three callbacks under one lock: credential resolution,
 * a single publication attempt, and release. Disposal clears all three, so afterwards credential
 * lookups report Unavailable and publishing returns false.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.Security.OAuth;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrovik.Contentful.Server.Mounts;

/// <summary>
/// When built through the two factories below, exactly one of Definition and Rows is set, and the
/// owner value tells which one.
/// </summary>
internal sealed record ContentfulMountProviderContext(
    string MountKey,
    ContentfulMountOwner Owner,
    ContentfulMountDefinition? Definition,
    IMountRevisionSource<ContentfulMountSettings>? Rows)
{
    public static ContentfulMountProviderContext ForConfiguration(ContentfulMountDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // The definition's own owner must be Configuration, so a definition can't be hosted under
        // a lifecycle owner that disagrees with it.
        if (definition.Owner != ContentfulMountOwner.Configuration)
            throw new ArgumentException(
                "A configuration lifecycle owner requires a configuration-owned definition.",
                nameof(definition));
        return new(definition.MountKey, definition.Owner, definition, Rows: null);
    }

    public static ContentfulMountProviderContext ForUserInterface(
        string mountKey, IMountRevisionSource<ContentfulMountSettings> rows)
    {
        // The key is checked before rows, and an invalid key throws with MountKey.Describe's text
        // as the message.
        if (!Ixrovik.Integrations.Mounts.MountKey.IsValid(mountKey))
            throw new ArgumentException(Ixrovik.Integrations.Mounts.MountKey.Describe(mountKey), nameof(mountKey));
        ArgumentNullException.ThrowIfNull(rows);
        return new(
            mountKey, ContentfulMountOwner.UserInterface, Definition: null, rows);
    }
}

internal sealed class ContentfulOwnerGenerationReadLease(
    ContentfulMountIdentity identity,
    ContentfulReadAccessMode accessMode,
    ContentStore sourceStore,
    ContentfulAuthorizedContentProjectionOptions projectionOptions,
    string managementApiBaseUrl,
    Func<ContentfulMountIdentity, ContentfulReadCredentialResolution> resolveServiceCredential,
    Func<ContentfulAuthorizedContentRegistration, ContentStoreRegistration?> publish,
    Action release,
    ContentfulScopedReadHost personReads,
    ContentfulLocalWrites? localWrites = null,
    ContentfulAssetFiles? assetFiles = null,
    ContentfulTypeThumbnails? typeThumbnails = null,
    Func<ActingSubject, ContentfulReadCredential?>? reviewGuests = null,
    Func<ActingSubject, Ixrovik.Extensions.Attribution.IProjectionWritesExtension>? personWrites = null,
    Ixrovik.Content.Contracts.IContentAccess? mountAccess = null) : IAsyncDisposable
{
    /// <summary>
    /// Required dependencies are checked in these property initializers, so construction throws
    /// ArgumentNullException, or ArgumentException for a blank management endpoint, before the
    /// lease can be used.
    /// </summary>
    internal ContentfulScopedReadHost PersonReads { get; } =
        personReads ?? throw new ArgumentNullException(nameof(personReads));
    internal ContentfulMountIdentity Identity { get; } =
        identity ?? throw new ArgumentNullException(nameof(identity));
    internal ContentfulReadAccessMode AccessMode { get; } = accessMode;
    internal ContentStore SourceStore { get; } =
        sourceStore ?? throw new ArgumentNullException(nameof(sourceStore));
    internal ContentfulAuthorizedContentProjectionOptions ProjectionOptions { get; } =
        projectionOptions ?? throw new ArgumentNullException(nameof(projectionOptions));
    internal string ManagementApiBaseUrl { get; } =
        !string.IsNullOrWhiteSpace(managementApiBaseUrl) ? managementApiBaseUrl
            : throw new ArgumentException(
                "A frozen Contentful management API endpoint is required.", nameof(managementApiBaseUrl));
    internal ContentfulLocalWrites? LocalWrites { get; } = localWrites;
    internal ContentfulAssetFiles? AssetFiles { get; } = assetFiles;
    internal ContentfulTypeThumbnails? TypeThumbnails { get; } = typeThumbnails;
    internal Func<ActingSubject, ContentfulReadCredential?>? ReviewGuests { get; } = reviewGuests;
    internal Func<ActingSubject, Ixrovik.Extensions.Attribution.IProjectionWritesExtension>?
        PersonWrites { get; } = personWrites;
    internal Ixrovik.Content.Contracts.IContentAccess? MountAccess { get; } = mountAccess;

    /// <summary>
    /// The three callbacks are nullable fields so DisposeAsync can clear them, and every use reads
    /// them under _sync.
    /// </summary>
    private Func<ContentfulMountIdentity, ContentfulReadCredentialResolution>? _resolveServiceCredential =
        resolveServiceCredential ?? throw new ArgumentNullException(nameof(resolveServiceCredential));
    private Func<ContentfulAuthorizedContentRegistration, ContentStoreRegistration?>? _publish =
        publish ?? throw new ArgumentNullException(nameof(publish));
    private Action? _release = release ?? throw new ArgumentNullException(nameof(release));
    private bool _publicationAttempted;
    private readonly object _sync = new();

    internal ContentfulReadCredentialResolution ResolveServiceCredential(
        ContentfulMountIdentity requested)
    {
        ArgumentNullException.ThrowIfNull(requested);
        // Runs inside the lock, so disposal waits for an in-flight resolution. Once disposed, the
        // cleared callback makes this return Unavailable.
        lock (_sync)
            return _resolveServiceCredential?.Invoke(requested)
                ?? ContentfulReadCredentialResolution.Unavailable;
    }

    internal bool TryPublish(
        ContentfulAuthorizedContentRegistration candidate,
        out ContentStoreRegistration? published)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        lock (_sync)
        {
            published = null;
            if (_publicationAttempted || _publish is null)
                return false; // One hosting contract has one read generation per lifetime.

            // The flag is set before _publish is called, so a publisher that returns null or
            // throws still uses up the one attempt, and any later call returns false.
            _publicationAttempted = true;
            // Publishing under the lock means DisposeAsync cannot release the lease partway
            // through a publication.
            published = _publish(candidate);
            return published is not null;
        }
    }

    public ValueTask DisposeAsync()
    {
        Action? release;
        lock (_sync)
        {
            // Taking the release action out under the lock makes release run at most once, even
            // when DisposeAsync is called repeatedly or concurrently.
            release = _release;
            _release = null;
            _publish = null;
            _resolveServiceCredential = null;
        }
        // The release action runs after the lock is left, so it does not execute while other
        // callers wait on _sync.
        release?.Invoke();
        return ValueTask.CompletedTask;
    }
}
