using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Utils;

namespace Ixrovik.Content.Contracts
{
    /// <summary>
    /// Everything the backend observed to have changed across one mutation,
    /// for writers that want more than the kind classification: the
    /// before and after images of the item itself, where it moved from, which
    /// items sit in its structure, which named fields changed,
    /// and what renamed, retyped, or suppressed it. Every member but the
    /// origin is optional.
    /// </summary>
    public sealed class ChangeObservation
    {
        /// <summary>
        /// Only the origin is checked; the images, parent, lists and flags are taken as given, so a
        /// create with a non-null Before is not refused here.
        /// </summary>
        public ChangeObservation(ChangeOrigin origin, ChangeImage? before, ChangeImage? after,
            Guid oldParent = default, IReadOnlyList<Guid>? subtree = null, IReadOnlyList<Guid>? referrers = null,
            IReadOnlyList<ChangeFieldValue>? fieldChanges = null, bool renamed = false, string? oldName = null,
            bool typeChanged = false, bool notificationsSuppressed = false)
        {
            // Enum.IsDefined rejects any integer cast to ChangeOrigin that names no member, such
            // as (ChangeOrigin)99, which a plain cast would let through.
            if (!Enum.IsDefined(typeof(ChangeOrigin), origin))
            {
                throw new ArgumentOutOfRangeException(nameof(origin));
            }
            Origin = origin;
            Before = before;
            After = after;
            OldParent = oldParent;
            // Subtree, Referrers and FieldChanges are copied into fresh arrays, so a caller who
            // later mutates its own list cannot change the observation; null stays null so
            // "unknown" remains distinct from "empty".
            Subtree = subtree is null ? null : subtree.ToArray();
            Referrers = referrers is null ? null : referrers.ToArray();
            FieldChanges = fieldChanges is null ? null : fieldChanges.ToArray();
            Renamed = renamed;
            OldName = oldName;
            TypeChanged = typeChanged;
            NotificationsSuppressed = notificationsSuppressed;
        }

        /// <summary>Who wrote it (<see cref="ChangeOrigin"/>).</summary>
        public ChangeOrigin Origin { get; }

        /// <summary>The image the item had before the mutation (null on a create).</summary>
        public ChangeImage? Before { get; }

        /// <summary>The image the item has after it (null when it is deleted with the mutation).</summary>
        public ChangeImage? After { get; }

        /// <summary>On a move: where the item was.</summary>
        public Guid OldParent { get; }

        /// <summary>
        /// Every item the mutation created with the target or destroyed with
        /// it, excluding the target itself. null = unknown;
        /// empty = nothing besides the target.
        /// </summary>
        public IReadOnlyList<Guid>? Subtree { get; }

        /// <summary>
        /// Items now referencing the target that did not before.
        /// null = unknown; empty = nothing arrived.
        /// </summary>
        public IReadOnlyList<Guid>? Referrers { get; }

        /// <summary>
        /// Named-field values the mutation changed on the target.
        /// null = unknown.
        /// </summary>
        public IReadOnlyList<ChangeFieldValue>? FieldChanges { get; }

        /// <summary>The item was renamed by the mutation.</summary>
        public bool Renamed { get; }

        /// <summary>The item's name before the rename.</summary>
        public string? OldName { get; }

        /// <summary>The item was retyped by the mutation.</summary>
        public bool TypeChanged { get; }

        /// <summary>The backend was told to raise nothing for this mutation.</summary>
        public bool NotificationsSuppressed { get; }
    }

    /// <summary>
    /// A change a backend observed in its own content. A notice is either
    /// item-shaped or a store-wide invalidation
    /// (<see cref="ContentChangeKind.StoreInvalidated"/>), which means every
    /// cache over the whole store is now suspect.
    /// </summary>
    public sealed class ChangeNotice
    {
        /// <summary>
        /// The wide constructor: an item-shaped notice with an observation
        /// aboard. The version, when named, must be exact; only the
        /// store-wide constructor makes an invalidation.
        /// </summary>
        public ChangeNotice(ContentItemAddress item, string? locale, VersionSelector? version,
            ContentChangeKind kind, ChangeObservation observation, string? backendId = null)
        {
            Item = item ?? throw new ArgumentNullException(nameof(item));
            // A moving selector names whichever version is current when it is resolved, not the
            // one that changed, so the notice accepts only an exact version or none.
            if (version is not null && version.IsMoving)
            {
                throw new ArgumentException("A change notice names the exact version that changed, or none.", nameof(version));
            }
            // ItemKind runs before Observation is checked, so an undefined kind or
            // StoreInvalidated fails first even when observation is also null.
            Kind = ItemKind(kind);
            Observation = observation ?? throw new ArgumentNullException(nameof(observation));
            if (backendId is not null)
            {
                ContentArguments.Required(backendId, nameof(backendId));
            }
            BackendId = backendId;
            StoreId = item.StoreId;
            Locale = locale;
            Version = version;
            // A reference to an item version is one that names a locale AND
            // a version: everything else addresses the item but names no
            // version that changed.
            Reference = string.IsNullOrWhiteSpace(locale) || version is null
                ? null
                : new ContentRef(item.StoreId, item.ItemId, locale, version);
        }

        /// <summary>
        /// The per-item notice, derived from the subject's exact version.
        /// </summary>
        public ChangeNotice(ContentRef reference, ContentChangeKind kind,
            string? backendId = null)
        {
            // This constructor leaves Observation null even though the property is declared
            // non-nullable; readers of a per-item notice must allow for that.
            Reference = reference ?? throw new ArgumentNullException(nameof(reference));
            if (reference.IsMoving)
            {
                throw new ArgumentException(
                    "A change notice names the exact coordinate that changed.",
                    nameof(reference));
            }
            Kind = ItemKind(kind);
            if (backendId is not null)
            {
                ContentArguments.Required(backendId, nameof(backendId));
            }
            BackendId = backendId;
            // Item, StoreId, Locale and Version are all derived from the one reference, so they
            // always agree with Reference on this path.
            Item = reference.ToAddress();
            StoreId = reference.StoreId;
            Locale = reference.Locale;
            Version = reference.Version;
        }

        /// <summary>
        /// The store-wide invalidation: there is no item — every cached
        /// entry over the store is suspect.
        /// </summary>
        public ChangeNotice(string storeId, StoreInvalidation invalidation, string? backendId = null)
        {
            // On a store-wide notice Item, Locale, Version, Reference and Observation all stay
            // null; only StoreId, Invalidation, Kind and BackendId are set.
            StoreId = ContentArguments.Required(storeId, nameof(storeId));
            Invalidation = invalidation ?? throw new ArgumentNullException(nameof(invalidation));
            if (backendId is not null)
            {
                ContentArguments.Required(backendId, nameof(backendId));
            }
            // Only this constructor can produce StoreInvalidated, because ItemKind refuses that
            // kind on both item-shaped paths.
            Kind = ContentChangeKind.StoreInvalidated;
            BackendId = backendId;
        }

        /// <summary>
        /// The outside observation of a change a backend could not attribute:
        /// an item notice with the external origin and no images
        /// (<see cref="ChangeOrigin.External"/>).
        /// </summary>
        public static ChangeNotice Outside(string storeId, Guid itemId, ContentChangeKind kind,
            string backendId) =>
            new ChangeNotice(
                new ContentItemAddress(storeId, itemId),
                locale: null,
                version: null,
                kind,
                new ChangeObservation(
                    ChangeOrigin.External,
                    before: null,
                    after: null,
                    oldParent: default,
                    subtree: null,
                    referrers: null,
                    fieldChanges: null,
                    renamed: false,
                    oldName: null,
                    typeChanged: false,
                    notificationsSuppressed: false),
                backendId);

        /// <summary>
        /// The exact version that changed; null when the notice carries no
        /// locale/version coordinate.
        /// </summary>
        public ContentRef? Reference { get; }

        /// <summary>The kind of change.</summary>
        public ContentChangeKind Kind { get; }

        /// <summary>
        /// The backend that produced the notice, named by its registry id.
        /// null = not backend-specific.
        /// </summary>
        public string? BackendId { get; }

        /// <summary>
        /// The store the change happened in (for a store-wide invalidation
        /// it is the whole notice).
        /// </summary>
        public string StoreId { get; }

        /// <summary>Exact address of the changed item; null for a store-wide change.</summary>
        public ContentItemAddress Item { get; }

        /// <summary>Exact locale name of the changed item; null for a store-wide change or when none was named.</summary>
        public string? Locale { get; }

        /// <summary>Exact version of the changed item; null for a store-wide change or when none was named.</summary>
        public VersionSelector? Version { get; }

        /// <summary>
        /// What the backend observed to have changed across the mutation;
        /// set by the wide constructor only.
        /// </summary>
        public ChangeObservation Observation { get; }

        /// <summary>
        /// The whole-store scope; null on item-shaped notices.
        /// </summary>
        public StoreInvalidation? Invalidation { get; }

        /// <summary>
        /// Shared by both item-shaped constructors: it refuses undefined values and the store-wide
        /// kind, and returns every other kind unchanged.
        /// </summary>
        private static ContentChangeKind ItemKind(ContentChangeKind kind)
        {
            if (!Enum.IsDefined(typeof(ContentChangeKind), kind))
            {
                throw new ArgumentOutOfRangeException(nameof(kind));
            }
            if (kind == ContentChangeKind.StoreInvalidated)
            {
                throw new ArgumentException(
                    "A store-wide invalidation names no item: it is raised with the store constructor.",
                    nameof(kind));
            }
            return kind;
        }
    }
}
