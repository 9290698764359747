namespace Ixrovik.Content.Contracts;

using Ixrovik.Utils;

/// <summary>
/// Canonical-spelling patch for an existing target: field names and the
/// canonical spellings to set them to. A field absent from the patch is
/// left as it is.
/// </summary>
public sealed class FieldPatch
{
    /// <summary>
    /// Only the constructor fills this, with its own copy, so the patch cannot change afterwards.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string?> _values;

    public FieldPatch(
        IEnumerable<KeyValuePair<string, string?>> values)
    {
        if (values is null) throw new ArgumentNullException(nameof(values));

        // Field names compare ordinally, so "Title" and "title" are two separate fields.
        var materialized = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            ContentArguments.Required(value.Key, nameof(values));
            // A duplicate name throws rather than letting a later value win, so the caller sees
            // the clash.
            if (materialized.ContainsKey(value.Key))
                throw new ArgumentException(
                    "Duplicate field in a patch: " + value.Key,
                    nameof(values));

            materialized.Add(value.Key, value.Value);
        }
        _values = materialized;
    }

    /// <summary>A patch carrying nothing; applying it is the identity operation.</summary>
    public static FieldPatch Empty { get; } = new(new Dictionary<string, string?>());

    /// <summary>Convenience for one assignment.</summary>
    public static FieldPatch Set(string field, string? canonicalValue)
    {
        return new FieldPatch(new KeyValuePair<string, string?>[]
        {
            new KeyValuePair<string, string?>(field, canonicalValue)
        });
    }

    /// <summary>The fields the patch carries.</summary>
    public IReadOnlyCollection<string> TouchedFields => _values.Keys.ToList().AsReadOnly();

    /// <summary>True when the patch asks for a change to <paramref name="field"/>.</summary>
    public bool Touches(string field)
    {
        // A missing or invalid name throws through Required; it does not just answer false.
        return _values.ContainsKey(ContentArguments.Required(field, nameof(field)));
    }

    /// <summary>The canonical spelling a patch sets the field to; <c>false</c> when
    /// the patch doesn't touch the field.</summary>
    public bool TryGetValue(string field, out string? canonicalValue)
    {
        return _values.TryGetValue(
            ContentArguments.Required(field, nameof(field)),
            out canonicalValue);
    }
}
