using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Settings;

/// <summary>
/// The settings identifier, typed. Its string form is the hyphenated <c>Guid.ToString("D")</c>; parsing accepts
/// every form <see cref="Guid.TryParse(string, out Guid)"/> accepts.
///
/// Both JSON engines use the converters attached through the attributes below, so every value of the type is
/// written and read as that string.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(SettingsIdNewtonsoftConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(SettingsIdJsonConverter))]
public readonly struct SettingsId : IEquatable<SettingsId>
{
    public SettingsId(Guid value)
    {
        Value = value;
    }

    public Guid Value { get; }

    public bool IsEmpty => Value == Guid.Empty;

    /// <summary>
    /// On failure id is Empty, so callers cannot tell an unparsable text from a parsed all-zero
    /// Guid by id alone; use the return value.
    /// </summary>
    public static bool TryParse(string? text, out SettingsId id)
    {
        if (Guid.TryParse(text, out var value))
        {
            id = new SettingsId(value);
            return true;
        }

        id = Empty;
        return false;
    }

    /// <summary>
    /// Throws where Guid.Parse throws, unlike TryParse.
    /// </summary>
    public static SettingsId Parse(string text)
    {
        return new SettingsId(Guid.Parse(text));
    }

    public static SettingsId NewId()
    {
        return new SettingsId(Guid.NewGuid());
    }

    public bool Equals(SettingsId other)
    {
        return Value.Equals(other.Value);
    }

    public override bool Equals(object? obj)
    {
        return obj is SettingsId other && Equals(other);
    }

    public override int GetHashCode()
    {
        return Value.GetHashCode();
    }

    /// <summary>
    /// Always the "D" form, which both JSON converters write, so stored ids keep one shape.
    /// </summary>
    public override string ToString()
    {
        return Value.ToString("D");
    }

    public static bool operator ==(SettingsId left, SettingsId right) => left.Equals(right);

    public static bool operator !=(SettingsId left, SettingsId right) => !left.Equals(right);

    /// <summary>
    /// Also what default(SettingsId) equals, since both wrap Guid.Empty.
    /// </summary>
    public static readonly SettingsId Empty = new(Guid.Empty);
}
