using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;

namespace Ixrovik.Operations;

/// <summary>The contract-SPI publish route.</summary>
/// <remarks><para itemprop="summary">Cut 2's editor route over the published
/// <see cref="ContentDescriptor.Publishing"/> face. The decision is the store's
/// <see cref="ContentOperation.Publishing"/> capability and
/// nothing else — never the store kind, name, or driver type. A store without the flag, one with no
/// publication face, and one whose capability set cannot be read all report no contract route, and
/// the publish operations answer <c>NotAvailable</c> with every interpretation unchanged.</para></remarks>
internal static class ContractPublishRoute
{
    /// <summary>The contract-route publishing face and its backend when the store publishes
    /// through the contract, else <see langword="null"/> with an unchanged answer.</summary>
    /// <param name="storeId">The store the item lives in.</param>
    /// <param name="backend">The resolved backend, for the store-name label; present exactly
    /// when a face is returned.</param>
    internal static IContentPublishing? FaceOf(string? storeId, out ContentBackend? backend)
    {
        // Backend is cleared first so it is non-null exactly when a face is returned.
        backend = null;
        if (string.IsNullOrWhiteSpace(storeId))
        {
            return null;
        }

        ContentBackend? resolved;
        try
        {
            // A registry failure is treated like an unknown store, so publishing falls back to the
            // legacy route.
            resolved = ContractPublishReads.Stores?.Resolve(storeId!);
        }
        catch (Exception)
        {
            resolved = null;
        }

        IContentPublishing? face = resolved?.Publishing;
        // A face without the Publishing capability is ignored; both must be present for the
        // contract route.
        if (face is null || !resolved!.Capabilities.Supports(ContentOperation.Publish))
        {
            return null;
        }

        // The backend is handed out only alongside the face, so callers may use it without a
        // separate null check.
        backend = resolved;
        return face;
    }

    /// <summary>The published publishing face alone — the location-free question
    /// (capabilities, target listing).</summary>
    internal static IContentPublishing? FaceOf(string? storeId) => FaceOf(storeId, out _);

    /// <summary>
    /// The contract-declared publishing face with its paired capability flag, else
    /// <see langword="null"/>: the pair the SPI promises (a published double always declares the
    /// flag), re-checked here so a malformed backend falls back to the legacy route instead of
    /// trusting either side alone.
    /// </summary>
    internal static IContentPublishing? DeclaringFaceOf(string? storeId, ContentOperation operation)
    {
        if (string.IsNullOrWhiteSpace(storeId))
        {
            return null;
        }

        ContentBackend? backend;
        try
        {
            backend = ContractPublishReads.Stores?.Resolve(storeId!);
        }
        catch (Exception)
        {
            backend = null;
        }

        // The face and the flag for the requested operation must agree; either alone answers null
        // and the legacy route is used.
        return backend?.Publishing is null || !backend.Capabilities.Supports(operation)
            ? null
            : backend.Publishing;
    }

    /// <summary>Translates one store's declared capability set to the legacy flag set the
    /// rendering contract still carries, using only the declared flags — never the store kind
    /// or name.</summary>
    internal static PublishCapabilities CapabilitiesOf(ContentBackend backend)
    {
        // Starts from None so an undeclared operation never appears in the legacy flags.
        PublishCapabilities capabilities = PublishCapabilities.None;
        if (backend.Capabilities.Supports(ContentOperation.Publish))
        {
            capabilities |= PublishCapabilities.Publish;
        }

        if (backend.Capabilities.Supports(ContentOperation.Unpublish))
        {
            capabilities |= PublishCapabilities.Unpublish;
        }

        if (backend.Capabilities.Supports(ContentOperation.SchedulePublication))
        {
            capabilities |= PublishCapabilities.ScheduledPublish;
        }

        if (backend.Capabilities.Supports(ContentOperation.SchedulePublication))
        {
            capabilities |= PublishCapabilities.ScheduledUnpublish;
        }

        return capabilities;
    }

    /// <summary>Pairs a contract target with its shell rendering. More than one target can choose one
    /// common preview provider, so the rendering array cannot be zipped one-to-one by position.</summary>
    internal static IReadOnlyList<FaceTarget> TargetsOf(
        ContentBackend backend,
        IContentPublishing face,
        ContentRef reference)
    {
        if (reference is null)
        {
            return Array.Empty<FaceTarget>();
        }

        // Targets come from the publishing face for this reference, so they may vary per item.
        IReadOnlyList<ContentPublishTarget> targets = face.TargetsFor(reference);
        // A null or empty target list renders as no targets rather than failing.
        if (targets is null || targets.Count == 0)
        {
            return Array.Empty<FaceTarget>();
        }

        // The capability flags are computed once and shared by every target of the same store.
        PublishCapabilities capabilities = CapabilitiesOf(backend);
        // Null entries are dropped; each remaining target keeps its own rendering instead of a
        // positional match.
        return targets.Where(target => target is not null).Select(target => new FaceTarget(
            target,
            new PublishTargetInfo(target.DisplayName, target.Key, true, capabilities)
            {
                Available = target.IsAvailable,
                UnavailableReason = target.UnavailableReason,
            })).ToArray();
    }

    /// <summary>
    /// The contract-rendered target comparisons for one reference, already translated to the
    /// shell's comparison vocabulary (the SPI offers no composed-versus-target fingerprint, so
    /// the fold lives here once rather than in every comparison consumer).
    /// </summary>
    internal static IReadOnlyList<PublishTargetComparison> ComparisonsOf(ContentBackend backend, IContentPublishing face, ContentRef reference) =>
        TargetsOf(backend, face, reference)
            .Select(target => ComparisonOf(target.Target, face.StateOf(reference, target.Target)))
            .ToArray();

    /// <summary>Whether the store's publish genuinely runs across every locale of one item
    /// (publish-every-locale): the publishing face declares the
    /// <see cref="PublicationScheduleScopes.Item"/> scope — the predicate stores that
    /// compose language into the per-version engine key and publish the whole locale batch declare
    /// none, so their publish answers one locale as it does one target.</summary>
    internal static bool PublishesEveryLocale(ContentBackend? backend, IContentPublishing? face, ContentRef? reference)
        => backend is not null && face is not null && reference is not null
           && face.PublishScopes == PublicationScheduleScopes.Item;

    /// <summary>
    /// The backend's bounded language codes — empty when the store declares no locale support,
    /// which is what the paired-languages publish entry answers immediately without touching the
    /// item. A backend's locale collection is bounded by its (small) locale count.
    /// </summary>
    internal static IReadOnlyList<string> LanguagesOf(ContentBackend backend) =>
        backend.Locales.Select(locale => locale.Code).ToArray();

    /// <summary>Translates one contract target reading to the shell's comparison vocabulary —
    /// the single fold the per-publication comparison boundary shares with the swarming
    /// diagnostics (which run unbounded, so one target's failed read can never blank the rest).
    /// Composed-name equality does not survive a colon-namespaced (fullpath-into-name) store's
    /// composed names (those carry no composed counterpart to compare), so equality is a
    /// typed-value comparison.</summary>
    internal static PublishTargetComparison ComparisonOf(ContentPublishTarget target, ContentPublishState state) =>
        new()
        {
            TargetName = target.DisplayName,
            TargetKey = target.Key,
            IsSpiRoute = true,
            Status = state switch
            {
                ContentPublishState.Published => PublishComparisonStatus.Published,
                ContentPublishState.Changed => PublishComparisonStatus.RevisionMismatch,
                ContentPublishState.NotPublished => PublishComparisonStatus.NotPublished,
                ContentPublishState.Unknown => PublishComparisonStatus.Unknown,
                _ => PublishComparisonStatus.Unknown,
            },
        };

    /// <summary>One contract target paired with its shell rendering — positional pairing of the
    /// target list with its rendering arrays is not a pairing (<see cref="TargetsOf"/>).</summary>
    internal sealed class FaceTarget(ContentPublishTarget target, PublishTargetInfo info)
    {
        /// <summary>The contract target — the identity every state read uses.</summary>
        public ContentPublishTarget Target { get; } = target;

        /// <summary>The shell rendering of the same target.</summary>
        public PublishTargetInfo Info { get; } = info;
    }
}
