namespace Ixrovik.Content.Contracts;

using Ixrovik.Utils;

/// <summary>
/// One named property value, and how a view may use it.
/// </summary>
public sealed class FieldValue
{
    private readonly ContentReferenceValue? _media;

    public FieldValue(
        string name,
        ContentFieldKind kind,
        string? canonicalValue,
        string? readOnlyReason = null,
        Guid? fieldId = null,
        int? storedOrder = null,
        string? nativeValue = null,
        ContentReferenceValue? media = null,
        FieldValueOrigin? origin = null,
        ContentRichTextSpelling? richTextSpelling = null)
    {
        Name = ContentArguments.Required(name, nameof(name));
        // Enum.IsDefined turns away a cast integer outside ContentFieldKind, which C# would
        // otherwise accept.
        if (!Enum.IsDefined(typeof(ContentFieldKind), kind))
            throw new ArgumentOutOfRangeException(nameof(kind));

        if (richTextSpelling is not null)
        {
            if (!Enum.IsDefined(typeof(ContentRichTextSpelling), richTextSpelling.Value))
                throw new ArgumentOutOfRangeException(nameof(richTextSpelling));
            // A spelling is only meaningful for rich text, so any other kind that states one is
            // refused, even a defined spelling.
            if (kind != ContentFieldKind.RichText)
                throw new ArgumentException(
                    "Only a rich-text value states its rich-text spelling.",
                    nameof(richTextSpelling));
        }
        RichTextSpelling = richTextSpelling;

        // A value that comes from nowhere has no stored spelling.
        if (origin is not null)
        {
            if (!Enum.IsDefined(typeof(FieldValueOrigin), origin.Value))
                throw new ArgumentOutOfRangeException(nameof(origin));
            // The None origin paired with a native spelling is refused; None with no native
            // spelling, and any origin when none is stated, both pass.
            if (origin is FieldValueOrigin.None &&
                nativeValue is not null)
                throw new ArgumentException(
                    "A field whose value comes from nowhere has no stored spelling; state where a shown value comes from.",
                    nameof(origin));
        }

        Origin = origin;
        // Null means editable, so a blank reason would make a read-only field look almost
        // editable; a whitespace-only reason is refused.
        if (readOnlyReason is not null && readOnlyReason.Trim().Length == 0)
            throw new ArgumentException(
                "A read-only field states its reason; use null for an editable field.",
                nameof(readOnlyReason));

        // A reference's target lives in its canonical value and nowhere else.
        if (kind is ContentFieldKind.Reference &&
            canonicalValue is not null &&
            !ContentReferenceValue.TryParse(canonicalValue, out _))
            throw new ArgumentException(
                "A reference value is spelled as a canonical reference; see ContentReferenceValue.",
                nameof(canonicalValue));

        if (media is not null)
        {
            // Media is only for Image and Attachment; a Reference keeps its target in
            // CanonicalValue alone, so the Reference getter has a single source for each kind.
            if (kind is not (ContentFieldKind.Image or ContentFieldKind.Attachment))
                throw new ArgumentException(
                    "Only an image or attachment field names its media; a reference field's target is its canonical value.",
                    nameof(media));
            // The media must be an Asset reference; a Content reference is refused even on an
            // image field.
            if (media.Kind is not ContentReferenceKind.Asset)
                throw new ArgumentException(
                    "A field's media is an asset reference.",
                    nameof(media));
        }

        _media = media;
        Kind = kind;
        CanonicalValue = canonicalValue;
        ReadOnlyReason = readOnlyReason;
        // Guid.Empty is stored as null, so callers only ever see a real id or nothing.
        FieldId = fieldId == Guid.Empty ? null : fieldId;
        StoredOrder = storedOrder;
        NativeValue = nativeValue;
    }

    /// <summary>The field name.</summary>
    public string Name { get; }

    /// <summary>The write-back identity when the native store names one;
    /// absent when it does not or when it is empty.</summary>
    public Guid? FieldId { get; }

    /// <summary>What the value is about.</summary>
    public ContentFieldKind Kind { get; }

    /// <summary>
    /// The value's canonical spelling: text and rich text verbatim, and the
    /// reference-carrying kinds in the canonical reference encoding.
    /// </summary>
    public string? CanonicalValue { get; }

    /// <summary>
    /// This value's own <see cref="ContentReferenceValue"/> view: parsed from
    /// <see cref="CanonicalValue"/> for a <see cref="ContentFieldKind.Reference"/>,
    /// the carried media for an <see cref="ContentFieldKind.Image"/> or an
    /// <see cref="ContentFieldKind.Attachment"/>, and <c>null</c> for every other kind.
    /// </summary>
    public ContentReferenceValue? Reference
    {
        get
        {
            switch (Kind)
            {
                case ContentFieldKind.Reference:
                    // The value is parsed again on every read rather than cached. The constructor
                    // has already checked that a non-null canonical value parses.
                    return ContentReferenceValue.Parse(CanonicalValue);
                case ContentFieldKind.Image:
                case ContentFieldKind.Attachment:
                    return _media;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// The reason no write surface can state this value's spelling back;
    /// <c>null</c> marks an editable value.
    /// </summary>
    public string? ReadOnlyReason { get; }

    /// <summary>True while <see cref="ReadOnlyReason"/> is <c>null</c>.</summary>
    public bool CanWrite => ReadOnlyReason is null;

    /// <summary>
    /// The field's stored order, or <c>null</c> when the store keeps none.
    /// </summary>
    public int? StoredOrder { get; }

    /// <summary>
    /// The spelling the store itself would write back; <c>null</c> where the
    /// store keeps no separate spelling.
    /// </summary>
    public string? NativeValue { get; }

    /// <summary>
    /// Where this value came from relative to the item it is reported about,
    /// or <c>null</c> where that was not stated.
    /// </summary>
    public FieldValueOrigin? Origin { get; }

    /// <summary>
    /// Which declaration spells this value — present only on
    /// <see cref="ContentFieldKind.RichText"/> values.
    /// </summary>
    public ContentRichTextSpelling? RichTextSpelling { get; }
}
