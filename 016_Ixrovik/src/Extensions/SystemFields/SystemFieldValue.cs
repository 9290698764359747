using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.SystemFields;

/// <summary>
/// One system field's value, native and canonical, once the store has turned its own spelling for the caller.
/// </summary>
public sealed class SystemFieldValue
{
    /// <summary>Builds one resolved field, validating what every resolver must state.</summary>
    /// <exception cref="ArgumentException">Thrown when the identity or the name is blank, when a value that comes from nowhere carries a stored spelling, or when a field that shows nothing carries a canonical value.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="origin"/> names no defined origin.</exception>
    public SystemFieldValue(Guid fieldId, string name, string? nativeValue, FieldValueOrigin origin, string? canonicalValue = null)
    {
        // An empty Guid cannot name a field, so it is refused before any other check runs.
        if (fieldId == Guid.Empty)
        {
            throw new ArgumentException("A system field is named by the store's own field identity.", nameof(fieldId));
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A system field has a name.", nameof(name));
        }

        // Enum.IsDefined refuses a value cast from an integer that names no member, which a plain
        // switch would let through.
        if (!Enum.IsDefined(origin))
        {
            throw new ArgumentOutOfRangeException(nameof(origin));
        }

        // A value that comes from nowhere has nothing stored, so a native spelling alongside it
        // would contradict the origin.
        if (origin == FieldValueOrigin.None && nativeValue is not null)
        {
            throw new ArgumentException("A field whose value comes from nowhere has no stored spelling.", nameof(nativeValue));
        }

        // A canonical value only ever rewrites a native one, so with no native value there is
        // nothing for it to rewrite.
        if (nativeValue is null && canonicalValue is not null)
        {
            throw new ArgumentException("A field that shows nothing has no canonical spelling either.", nameof(canonicalValue));
        }

        FieldId = fieldId;
        Name = name;
        NativeValue = nativeValue;
        Origin = origin;
        CanonicalValue = canonicalValue;
    }

    /// <summary>The field's identity in the definition that owns it.</summary>
    public Guid FieldId { get; }

    /// <summary>The store's name for the field, the same in every language.</summary>
    public string Name { get; }

    /// <summary>The value as the database holds it, with the database's own spellings; <see langword="null"/> when the field shows nothing.</summary>
    public string? NativeValue { get; }

    /// <summary>Where the value the caller sees came from.</summary>
    public FieldValueOrigin Origin { get; }

    /// <summary>
    /// The value resolved to stable URLs and stable identities; <see langword="null"/> means the caller takes
    /// <see cref="NativeValue"/> unchanged.
    /// </summary>
    public string? CanonicalValue { get; }
}
