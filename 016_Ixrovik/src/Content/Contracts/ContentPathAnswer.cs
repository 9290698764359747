namespace Ixrovik.Content.Contracts;

/// <summary>
/// What a store says about one string asked as a page name or a store's own path
/// (Grammar 1.0): the item it names, or the reason it could not narrow the string to one. Both are
/// data outcomes, so neither is an exception; what an error is, is never saying which.
/// </summary>
public sealed class ContentPathAnswer
{
    /// <summary>
    /// A single shared instance stands for every unfound answer that has no reason. Of(null) and
    /// None() both return it, so neither carries a refusal.
    /// </summary>
    private static readonly ContentPathAnswer NoneWithoutReason = new ContentPathAnswer(null, null);

    private ContentPathAnswer(ContentRef? reference, ContentPathRefusal? refusal)
    {
        Reference = reference;
        Refusal = refusal;
    }

    /// <summary>The one item the string named.</summary>
    public static ContentPathAnswer Found(ContentRef reference)
        => new ContentPathAnswer(reference ?? throw new ArgumentNullException(nameof(reference)), null);

    /// <summary>The store could not say whose item the string named, and says why in its own
    /// words. Without one there is no reason to relay, so the refusal is optional.</summary>
    public static ContentPathAnswer None(ContentPathRefusal? refusal = null)
        => refusal == null ? NoneWithoutReason : new ContentPathAnswer(null, refusal);

    /// <summary>The found item when there is one, else the refused answer — the shape a store's
    /// resolution reads back as.</summary>
    public static ContentPathAnswer Of(ContentRef? reference)
        => reference == null ? NoneWithoutReason : Found(reference);

    /// <summary>The item, or null when the string named no item that could be said to be one.</summary>
    public ContentRef? Reference { get; }

    /// <summary>Why the string could not be resolved to one item; absent on a found answer, which
    /// says why by being found.</summary>
    public ContentPathRefusal? Refusal { get; }
}

/// <summary>Why a string could not be resolved to one item — the categories Grammar 1.0 §6
/// enumerates, so a caller may decide what to offer by the kind and never by the text of one
/// store's message. A neighbouring category is not a substitute: every refusal shall come back as
/// its own.</summary>
public enum ContentPathRefusalKind
{
    /// <summary>Nothing of that name anywhere in the store.</summary>
    NoItem,

    /// <summary>Two or more items share the name and the store cannot choose between them — a
    /// duplicate page is the first cause, not the only one (Grammar 1.0 §13.3.4).</summary>
    Ambiguous,

    /// <summary>The string is not one of the store's own path forms (Grammar 1.0 §13.3.6).</summary>
    NotAnAddress,

    /// <summary>The string could name an item, and that item is not a place under the branch —
    /// an address of a page, whichever of the store's addresses it is written in (Grammar 1.0 §13.3.7).</summary>
    NotAPlace
}

/// <summary>
/// The stated why of a refused resolution: a store-independent kind the caller may decide by, and
/// the store's own words to relay, which the caller shall not parse to find out what happened
/// (Grammar 1.0 §6).
/// </summary>
public sealed class ContentPathRefusal
{
    public ContentPathRefusal(ContentPathRefusalKind kind, string message)
    {
        // Undefined kinds are refused here. KindName's "unknown" arm is therefore not reached
        // through this constructor.
        if (!Enum.IsDefined(typeof(ContentPathRefusalKind), kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        // A message that is empty or whitespace-only is refused, because the caller relays these
        // words unchanged.
        if (string.IsNullOrWhiteSpace(message)) throw new ArgumentException("A refusal says why in the store's own words.", nameof(message));
        Kind = kind;
        Message = message;
    }

    /// <summary>The store-independent category a caller decides by.</summary>
    public ContentPathRefusalKind Kind { get; }

    /// <summary>The store's own words about the refusal, stated once; a caller with no better
    /// wording of its own relays these unchanged.</summary>
    public string Message { get; }

    /// <summary>The registered spelling of <see cref="Kind"/> for the wire (Grammar 1.0 §5.4), so a client may decide
    /// by the kind and never by the text of one store's message.</summary>
    public string KindName => Kind switch
    {
        ContentPathRefusalKind.NoItem => "noItem",
        ContentPathRefusalKind.Ambiguous => "ambiguous",
        ContentPathRefusalKind.NotAnAddress => "notAnAddress",
        ContentPathRefusalKind.NotAPlace => "notAPlace",
        _ => "unknown"
    };
}
