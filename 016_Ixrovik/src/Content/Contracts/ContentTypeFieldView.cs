namespace Ixrovik.Content.Contracts;
/// <summary>One field a content type declares, as an editor reads it to draw an editable item.</summary>
/// <remarks>
/// The validation, the presentation and the exclusion from text search are read once, the first time they are
/// asked for, and kept. So is the canonical default of a view made by <see cref="Deferring"/>.
/// </remarks>
public sealed class ContentTypeFieldView
{
    /// <summary>
    /// Set only by Deferring; the public constructor leaves it null and marks the default as
    /// already read, so the getter never calls it there.
    /// </summary>
    private Func<string?>? _canonicalDefault;
    private string? _canonicalDefaultValue;
    /// <summary>
    /// True from the start for a view built with a known default, so the getter never touches the
    /// null delegate; a deferred view flips it on the first read.
    /// </summary>
    private bool _canonicalDefaultRead;
    private readonly Func<ContentFieldValidation?>? _validation;
    private ContentFieldValidation? _validationValue;
    private bool _validationRead;
    private readonly Func<ContentFieldPresentation?>? _presentation;
    private ContentFieldPresentation? _presentationValue;
    private bool _presentationRead;
    private readonly Func<bool>? _excludedFromTextSearch;
    private bool _excludedFromTextSearchValue;
    private bool _excludedFromTextSearchRead;

    /// <summary>
    /// Creates a field definition whose canonical default is known up front.
    /// </summary>
    public ContentTypeFieldView(Guid fieldId, string name, ContentFieldKind kind, string typeKey, string? displayName = null, string? nativeType = null, string? lookupSource = null, string? canonicalDefault = null, bool isShared = false, bool isUnversioned = false, Func<ContentFieldValidation?>? validation = null, Func<ContentFieldPresentation?>? presentation = null, IEnumerable<string>? allowedValues = null, ContentLinkTargets? linkTargets = null, Func<bool>? excludedFromTextSearch = null, ContentLinkParts? linkParts = null)
        : this(fieldId, name, kind, typeKey, displayName, nativeType, lookupSource, isShared, isUnversioned, validation, presentation, allowedValues, linkTargets, excludedFromTextSearch, linkParts)
    {
        // The private constructor runs first, so the default is set only after every other
        // argument has passed its checks.
        _canonicalDefaultValue = canonicalDefault;
        _canonicalDefaultRead = true;
    }

    /// <summary>
    /// Creates a field definition whose canonical default is read once, the first time it is asked for.
    /// </summary>
    public static ContentTypeFieldView Deferring(Guid fieldId, string name, ContentFieldKind kind, string typeKey, Func<string?> canonicalDefault, string? displayName = null, string? nativeType = null, string? lookupSource = null, bool isShared = false, bool isUnversioned = false, Func<ContentFieldValidation?>? validation = null, Func<ContentFieldPresentation?>? presentation = null, IEnumerable<string>? allowedValues = null, ContentLinkTargets? linkTargets = null, Func<bool>? excludedFromTextSearch = null, ContentLinkParts? linkParts = null)
    {
        // Checked before construction because the getter calls the delegate with a null-forgiving
        // operator once the read flag is false.
        ArgumentNullException.ThrowIfNull(canonicalDefault);
        return new ContentTypeFieldView(fieldId, name, kind, typeKey, displayName, nativeType, lookupSource, isShared, isUnversioned, validation, presentation, allowedValues, linkTargets, excludedFromTextSearch, linkParts)
        {
            _canonicalDefault = canonicalDefault
        };
    }

    private ContentTypeFieldView(Guid fieldId, string name, ContentFieldKind kind, string typeKey, string? displayName, string? nativeType, string? lookupSource, bool isShared, bool isUnversioned, Func<ContentFieldValidation?>? validation, Func<ContentFieldPresentation?>? presentation, IEnumerable<string>? allowedValues, ContentLinkTargets? linkTargets, Func<bool>? excludedFromTextSearch, ContentLinkParts? linkParts)
    {
        if (fieldId == Guid.Empty)
        {
            throw new ArgumentException("A field definition has an identity the product core can hold.", nameof(fieldId));
        }
        Name = Utils.ContentArguments.Required(name, nameof(name));
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }
        FieldId = fieldId;
        Kind = kind;
        TypeKey = Utils.ContentArguments.Required(typeKey, nameof(typeKey));
        // An empty or null display name falls back to the name; a whitespace-only one is kept as
        // given.
        DisplayName = string.IsNullOrEmpty(displayName) ? Name : displayName;
        NativeType = string.IsNullOrEmpty(nativeType) ? TypeKey : nativeType;
        LookupSource = lookupSource;
        IsShared = isShared;
        IsUnversioned = isUnversioned;
        _validation = validation;
        // A null delegate counts as already read, so the property yields null without a call; the
        // same holds for presentation and search exclusion below.
        _validationRead = validation == null;
        _presentation = presentation;
        _presentationRead = presentation == null;
        _excludedFromTextSearch = excludedFromTextSearch;
        // With no delegate the kept value stays false, which is why the property reads false where
        // nothing says so.
        _excludedFromTextSearchRead = excludedFromTextSearch == null;
        AllowedValues = AllowedValuesOf(allowedValues);
        // Link targets belong only to Reference and ReferenceList kinds; any other kind with
        // targets is refused rather than ignored.
        if (linkTargets != null && kind != ContentFieldKind.Reference
                                                      && kind != ContentFieldKind.ReferenceList)
        {
            throw new ArgumentException("Only a reference field states what it may link to.",
                nameof(linkTargets));
        }
        LinkTargets = linkTargets;
        // Link parts belong only to the Link kind, so a field carries link targets or link parts,
        // never both.
        if (linkParts != null && kind != ContentFieldKind.Link)
        {
            throw new ArgumentException("Only a link field states what its links may be.",
                nameof(linkParts));
        }
        LinkParts = linkParts;
    }

    /// <summary>
    /// Duplicates are dropped by ordinal comparison and the first occurrence keeps its place, e.g.
    /// a, B, a, b gives a, B, b.
    /// </summary>
    private static IReadOnlyList<string>? AllowedValuesOf(IEnumerable<string>? allowedValues)
    {
        if (allowedValues == null)
        {
            return null;
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var distinct = new List<string>();
        foreach (var value in allowedValues)
        {
            if (value == null)
            {
                throw new ArgumentException("An allowed value is a value; null is not one.",
                    nameof(allowedValues));
            }
            if (seen.Add(value))
            {
                distinct.Add(value);
            }
        }
        // A supplied but empty sequence gives an empty list, not null, so an empty restriction
        // stays different from no restriction.
        return distinct.AsReadOnly();
    }

    /// <summary>The field's identity; never empty.</summary>
    public Guid FieldId { get; }

    /// <summary>The field's name.</summary>
    public string Name { get; }

    /// <summary>The field's display name, when one is named; otherwise <see cref="Name"/>.</summary>
    public string DisplayName { get; }

    /// <summary>
    /// The platform-neutral field kind. Use <see cref="NativeType"/> for the store's own field-type key.
    /// </summary>
    public ContentFieldKind Kind { get; }

    /// <summary>The key of the type that declares the field.</summary>
    public string TypeKey { get; }

    /// <summary>The store's exact field-type key for this definition; <see cref="TypeKey"/> where none is named.</summary>
    /// <remarks>
    /// These values are ordinal — consumers compare exactly, never case-insensitively.
    /// </remarks>
    public string NativeType { get; }

    /// <summary>
    /// The source the field's values are looked up from, or null where none is named.
    /// </summary>
    public string? LookupSource { get; }

    /// <summary>The distinct values the field is restricted to, in their first order, or null where none are named.</summary>
    public IReadOnlyList<string>? AllowedValues { get; }

    /// <summary>What a reference field may link to, or null where the field states nothing.</summary>
    public ContentLinkTargets? LinkTargets { get; }

    /// <summary>Which kinds of link a link field's links may be and which parts of them it keeps, or null where the field states nothing.</summary>
    public ContentLinkParts? LinkParts { get; }

    /// <summary>
    /// The canonical default value of the field, or null where the definition states none.
    /// </summary>
    public string? CanonicalDefault
    {
        // The lazy reads are not synchronized; two threads reading first at once may both call the
        // delegate.
        get
        {
            if (!_canonicalDefaultRead)
            {
                // If the delegate throws, the flag stays false and the next read calls it again.
                _canonicalDefaultValue = _canonicalDefault!();
                _canonicalDefaultRead = true;
            }
            return _canonicalDefaultValue;
        }
    }

    /// <summary>True where writes to any version write to the one shared underlying field.</summary>
    public bool IsShared { get; }

    /// <summary>True where the field holds one value for all versions.</summary>
    public bool IsUnversioned { get; }

    /// <summary>
    /// The store's validation of the value, or null where the field names none.
    /// </summary>
    public ContentFieldValidation? Validation
    {
        get
        {
            if (!_validationRead)
            {
                _validationValue = _validation!();
                _validationRead = true;
            }
            return _validationValue;
        }
    }

    /// <summary>
    /// How the platform draws the field on an editor, or null where the store states no presentation.
    /// </summary>
    public ContentFieldPresentation? Presentation
    {
        get
        {
            if (!_presentationRead)
            {
                _presentationValue = _presentation!();
                _presentationRead = true;
            }
            return _presentationValue;
        }
    }

    /// <summary>
    /// True where the field is taken out of the store's text search; false where nothing says so.
    /// </summary>
    public bool IsExcludedFromTextSearch
    {
        get
        {
            if (!_excludedFromTextSearchRead)
            {
                _excludedFromTextSearchValue = _excludedFromTextSearch!();
                _excludedFromTextSearchRead = true;
            }
            return _excludedFromTextSearchValue;
        }
    }
}
