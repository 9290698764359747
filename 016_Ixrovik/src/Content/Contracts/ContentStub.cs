/*
 * Summarizes one item as a store returns it: its identity, names, schema, place, parent, media and
 * publication flags, and three facts that can be given directly or as delegates. The four public
 * constructors differ only in how the has-children fact arrives: a bool, a three-state
 * ContentHasChildren, or a delegate for either. Each chains to one private constructor that
 * validates everything else. Delegated facts (children, statistics, owner) are invoked on the
 * first read of their property and cached with a paired read flag.
 */
namespace Ixrovik.Content.Contracts;

using Ixrovik.Utils;

/// <summary>
/// A lightweight summary of one content item as a store hands it back.
/// </summary>
public sealed class ContentStub
{
    /// <summary>
    /// Deferred has-children source, null when the fact was given directly. The three flags below
    /// cache its answer, mark it as read, and remember whether the last answer was Unknown.
    /// </summary>
    private readonly Func<bool>? _hasChildren;
    private bool _hasChildrenValue;
    private bool _hasChildrenRead;
    private bool _hasChildrenUnknown;
    /// <summary>
    /// Deferred statistics source; when it is null the read flag starts true, so the getter never
    /// tries to invoke it.
    /// </summary>
    private readonly Func<ContentStatistics>? _statistics;
    private ContentStatistics? _statisticsValue;
    private bool _statisticsRead;
    /// <summary>
    /// Deferred owner source, handled like statistics: when it is absent the read flag starts set
    /// and Owner stays null.
    /// </summary>
    private readonly Func<ContentRef?>? _owner;
    private ContentRef? _ownerValue;
    private bool _ownerRead;

    /// <summary>
    /// Takes the has-children fact as a plain bool, so it is marked read at once and no Unknown
    /// state can arise.
    /// </summary>
    public ContentStub(
        ContentRef reference,
        string name,
        string displayName,
        ContentSchemaSummary schema,
        bool hasChildren,
        string? place = null,
        ContentRef? parent = null,
        bool isMediaItem = false,
        Func<ContentStatistics>? statistics = null,
        bool placeIsAddress = true,
        Func<ContentRef?>? owner = null,
        ContentPublishState publication = ContentPublishState.Unknown,
        bool navigationOnly = false)
        : this(
            reference,
            name,
            displayName,
            schema,
            place,
            parent,
            isMediaItem,
            statistics,
            placeIsAddress,
            owner,
            publication,
            navigationOnly)
    {
        _hasChildrenValue = hasChildren;
        _hasChildrenRead = true;
    }

    /// <summary>
    /// Takes the three-state answer directly; the enum check runs after the private constructor's
    /// validation, so a bad reference or name is reported first.
    /// </summary>
    public ContentStub(
        ContentRef reference,
        string name,
        string displayName,
        ContentSchemaSummary schema,
        ContentHasChildren hasChildren,
        string? place = null,
        ContentRef? parent = null,
        bool isMediaItem = false,
        Func<ContentStatistics>? statistics = null,
        bool placeIsAddress = true,
        Func<ContentRef?>? owner = null,
        ContentPublishState publication = ContentPublishState.Unknown,
        bool navigationOnly = false)
        : this(
            reference,
            name,
            displayName,
            schema,
            place,
            parent,
            isMediaItem,
            statistics,
            placeIsAddress,
            owner,
            publication,
            navigationOnly)
    {
        if (!Enum.IsDefined(typeof(ContentHasChildren), hasChildren))
            throw new ArgumentOutOfRangeException(nameof(hasChildren));

        // Presence is any non-zero enum value; Unknown is kept separately so HasChildrenAnswer can
        // report it, while HasChildren collapses it to a bool.
        _hasChildrenValue = (int)hasChildren != 0;
        _hasChildrenUnknown = hasChildren == ContentHasChildren.Unknown;
        _hasChildrenRead = true;
    }

    /// <summary>
    /// Defers the bool answer to the first read of HasChildren; this path never sets the Unknown
    /// flag.
    /// </summary>
    public ContentStub(
        ContentRef reference,
        string name,
        string displayName,
        ContentSchemaSummary schema,
        Func<bool> hasChildren,
        string? place = null,
        ContentRef? parent = null,
        bool isMediaItem = false,
        Func<ContentStatistics>? statistics = null,
        bool placeIsAddress = true,
        Func<ContentRef?>? owner = null,
        ContentPublishState publication = ContentPublishState.Unknown,
        bool navigationOnly = false)
        : this(
            reference,
            name,
            displayName,
            schema,
            place,
            parent,
            isMediaItem,
            statistics,
            placeIsAddress,
            owner,
            publication,
            navigationOnly)
    {
        _hasChildren = hasChildren ?? throw new ArgumentNullException(nameof(hasChildren));
    }

    /// <summary>
    /// Defers a three-state answer. The wrapper validates each answer and sets the Unknown flag as
    /// a side effect, so the flag only means something once HasChildren has run the delegate.
    /// </summary>
    public ContentStub(
        ContentRef reference,
        string name,
        string displayName,
        ContentSchemaSummary schema,
        Func<ContentHasChildren> hasChildren,
        string? place = null,
        ContentRef? parent = null,
        bool isMediaItem = false,
        Func<ContentStatistics>? statistics = null,
        bool placeIsAddress = true,
        Func<ContentRef?>? owner = null,
        ContentPublishState publication = ContentPublishState.Unknown,
        bool navigationOnly = false)
        : this(
            reference,
            name,
            displayName,
            schema,
            place,
            parent,
            isMediaItem,
            statistics,
            placeIsAddress,
            owner,
            publication,
            navigationOnly)
    {
        if (hasChildren is null) throw new ArgumentNullException(nameof(hasChildren));
        _hasChildren = () =>
        {
            var answer = hasChildren();
            // A store delegate that returns an undefined enum value throws here, at first read,
            // not at construction.
            if (!Enum.IsDefined(typeof(ContentHasChildren), answer))
                throw new InvalidOperationException(
                    "A store answered a has-children fact that is not one.");

            _hasChildrenUnknown = answer == ContentHasChildren.Unknown;
            return (int)answer != 0;
        };
    }

    /// <summary>
    /// Shared validation and assignment for every public constructor; the calling constructor's
    /// body sets the has-children fields.
    /// </summary>
    private ContentStub(
        ContentRef reference,
        string name,
        string displayName,
        ContentSchemaSummary schema,
        string? place,
        ContentRef? parent,
        bool isMediaItem,
        Func<ContentStatistics>? statistics,
        bool placeIsAddress,
        Func<ContentRef?>? owner,
        ContentPublishState publication,
        bool navigationOnly)
    {
        Reference = reference ?? throw new ArgumentNullException(nameof(reference));
        Name = ContentArguments.Required(name, nameof(name));
        DisplayName = ContentArguments.Required(displayName, nameof(displayName));
        Schema = schema ?? throw new ArgumentNullException(nameof(schema));
        // Null means the store has no place notion; an empty or whitespace-only place is rejected
        // rather than read as none.
        if (place is not null && place.Trim().Length == 0)
            throw new ArgumentException(
                "A stub either carries a place or carries none; use null for a store with no place notion.",
                nameof(place));
        // A parent belongs to the same store and is named in the same locale.
        if (parent is not null &&
            !string.Equals(parent.StoreId, reference.StoreId, StringComparison.Ordinal))
            throw new ArgumentException(
                "A stub's parent belongs to the same store as the stub.",
                nameof(parent));

        // Locales compare case-insensitively, so a parent in "en-US" is accepted for a stub in
        // "en-us"; store ids must match exactly.
        if (parent is not null &&
            !string.Equals(parent.Locale, reference.Locale, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                "A stub's parent is named in the stub's own locale; a listing is one locale's view.",
                nameof(parent));

        Place = place;
        // With no place there is nothing to address, so the default true of placeIsAddress becomes
        // false when place is null.
        PlaceIsAddress = place is not null && placeIsAddress;
        Parent = parent;
        IsMediaItem = isMediaItem;
        _statistics = statistics;
        _statisticsRead = statistics is null;
        _owner = owner;
        _ownerRead = owner is null;
        // Publication is checked against the enum's defined values; an integer cast to a value
        // outside them throws.
        if (!Enum.IsDefined(typeof(ContentPublishState), publication))
            throw new ArgumentOutOfRangeException(nameof(publication));
        Publication = publication;
        NavigationOnly = navigationOnly;
    }

    /// <summary>
    /// Whether the stub carries only what a navigation listing enumerated.
    /// </summary>
    public bool NavigationOnly { get; }

    /// <summary>
    /// The content a media item lives beneath when the store has that
    /// answer; read on first use.
    /// </summary>
    public ContentRef? Owner
    {
        get
        {
            // A cached null is returned as is, so a delegate that answered null is not asked
            // again; if the delegate throws, the flag stays unset and the next read tries again.
            if (_ownerRead) return _ownerValue;

            _ownerValue = _owner?.Invoke();
            _ownerRead = true;
            return _ownerValue;
        }
    }

    /// <summary>
    /// How the item stands with respect to publication.
    /// </summary>
    public ContentPublishState Publication { get; }

    /// <summary>Store-local address.</summary>
    public ContentRef Reference { get; }

    /// <summary>Item name.</summary>
    public string Name { get; }

    /// <summary>Readable name.</summary>
    public string DisplayName { get; }

    /// <summary>Content type/schema summary.</summary>
    public ContentSchemaSummary Schema { get; }

    /// <summary>The store's own place word, opaque to this layer, or absent
    /// where a store has no place notion.</summary>
    public string? Place { get; }

    /// <summary>
    /// Whether <see cref="Place"/> can be trusted as this item's address;
    /// always false without a place.
    /// </summary>
    public bool PlaceIsAddress { get; }

    /// <summary>Immediate parent, or <c>null</c> at the top boundary.</summary>
    public ContentRef? Parent { get; }

    /// <summary>Type name carried for contract compatibility.</summary>
    public string Type => Schema.TypeKey;

    /// <summary>
    /// The version part of <see cref="Reference"/>.
    /// </summary>
    public VersionSelector Version => Reference.Version;

    /// <summary>Whether the item has children known to the store.</summary>
    public bool HasChildren
    {
        get
        {
            // The bool and enum constructors have already set this flag, so the delegate below is
            // reached only on the deferred paths.
            if (_hasChildrenRead) return _hasChildrenValue;

            _hasChildrenValue = _hasChildren?.Invoke() ?? false;
            _hasChildrenRead = true;
            return _hasChildrenValue;
        }
    }

    /// <summary>The three-state has-children answer, keeping an unknown
    /// answer apart from presence.</summary>
    public ContentHasChildren HasChildrenAnswer
    {
        get
        {
            // HasChildren must be read first: for the deferred three-state delegate, this read is
            // what sets the Unknown flag checked next.
            var presence = HasChildren; // resolves the deferred answer
            if (_hasChildrenUnknown) return ContentHasChildren.Unknown;
            // True maps to Some and false to None; a stub built from a bool never yields Unknown.
            return presence ? ContentHasChildren.Some : ContentHasChildren.None;
        }
    }

    /// <summary>Whether the store says this is a media item.</summary>
    public bool IsMediaItem { get; }

    /// <summary>
    /// The item's bookkeeping stamps, read on first use.
    /// </summary>
    public ContentStatistics Statistics
    {
        get
        {
            // Same first-read caching as Owner; without a statistics delegate the flag starts set
            // and the field, never assigned, is returned.
            if (_statisticsRead) return _statisticsValue!;

            _statisticsValue = _statistics?.Invoke();
            _statisticsRead = true;
            return _statisticsValue!;
        }
    }
}
