using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Media;

/// <summary>
/// What is known about one media field: its definition's id, its name and its type key.
/// </summary>
public sealed class MediaFieldFacts
{
    public MediaFieldFacts(Guid fieldId, string? name, string? typeKey)
    {
        FieldId = fieldId;
        // An empty name becomes null, so callers test for null only; a whitespace name is kept as
        // given.
        Name = string.IsNullOrEmpty(name) ? null : name;
        // A blank type key also becomes null, so no field is reported as a kind spelled in
        // whitespace.
        TypeKey = string.IsNullOrWhiteSpace(typeKey) ? null : typeKey;
    }

    /// <summary>The field definition's own id.</summary>
    public Guid FieldId { get; }

    /// <summary>The item's current name for the field; null where none is known.</summary>
    public string? Name { get; }

    /// <summary>The field kind's own type key; the only answer to "what kind of field is this".</summary>
    public string? TypeKey { get; }
}

/// <summary>
/// A medium's value together with where it came from.
/// </summary>
public sealed class MediaFieldMedium
{
    public MediaFieldMedium(string spelling, MediaFieldMediumKind kind)
    {
        if (string.IsNullOrWhiteSpace(spelling)) throw new ArgumentException("A named medium has a spelling.", nameof(spelling));
        // Rejects integers cast into the enum that name none of its members.
        if (!Enum.IsDefined(typeof(MediaFieldMediumKind), kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        // Trimmed so that the same value entered with stray spaces compares equal.
        Spelling = spelling.Trim();
        Kind = kind;
    }

    /// <summary>The value as the field stores it, trimmed.</summary>
    public string Spelling { get; }

    /// <summary>How it was captured.</summary>
    public MediaFieldMediumKind Kind { get; }
}
