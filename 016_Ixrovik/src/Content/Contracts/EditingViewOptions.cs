namespace Ixrovik.Content.Contracts;

/// <summary>
/// The answers a default field listing omits.
/// </summary>
public sealed class EditingViewOptions
{
    public EditingViewOptions(
        bool includeNativeValues = false,
        bool includeValueOrigins = false)
        : this(includeNativeValues, includeValueOrigins, forSaveAgainst: null)
    {
    }

    /// <summary>
    /// Private so that ForSaveAgainst can only be set through ForSave; the public constructor
    /// always leaves it null.
    /// </summary>
    private EditingViewOptions(
        bool includeNativeValues,
        bool includeValueOrigins,
        RevisionToken? forSaveAgainst)
    {
        IncludeNativeValues = includeNativeValues;
        IncludeValueOrigins = includeValueOrigins;
        ForSaveAgainst = forSaveAgainst;
    }

    /// <summary>
    /// The read a save plans against, carrying the revision
    /// <paramref name="expected"/> the save targets.
    /// </summary>
    public static EditingViewOptions ForSave(RevisionToken expected)
    {
        // A save read always has its target revision and never asks for native spellings or
        // origins.
        return new EditingViewOptions(
            includeNativeValues: false,
            includeValueOrigins: false,
            forSaveAgainst: expected ?? throw new ArgumentNullException(nameof(expected)));
    }

    /// <summary>The revision a planned save targets; <c>null</c> outside save reads.</summary>
    public RevisionToken? ForSaveAgainst { get; }

    /// <summary>Carry native storage spellings beside the canonical values.</summary>
    public bool IncludeNativeValues { get; }

    /// <summary>
    /// Carry each field's <see cref="FieldValue.Origin"/>.
    /// </summary>
    public bool IncludeValueOrigins { get; }

    /// <summary>No native spellings and no value origins.</summary>
    public static EditingViewOptions Default { get; } = new(false, false);

    /// <summary>Native spellings beside the canonical values, and the value origins.</summary>
    public static EditingViewOptions ForDisplay { get; } = new(true, true);

    /// <summary>
    /// True when neither native spellings nor value origins are asked for.
    /// </summary>
    public bool IsDefault => !IncludeNativeValues && !IncludeValueOrigins;
}
