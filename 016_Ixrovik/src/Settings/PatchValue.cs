namespace Ixrovik.Settings;

/// <summary>
/// One field of a settings patch: unspecified (the default value of the struct), set to a value, or
/// cleared (set to null). On the wire it is the bare value; an unspecified field is left out by its
/// property's <c>WhenWritingDefault</c> condition, so reading it back leaves it unspecified.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(PatchValueJsonConverterFactory))]
[Newtonsoft.Json.JsonConverter(typeof(PatchValueNewtonsoftConverter))]
public readonly struct PatchValue<T>
{
    private PatchValue(T value)
    {
        Value = value;
        IsSpecified = true;
    }

    /// <summary>A field the patch leaves alone.</summary>
    public static PatchValue<T> Unspecified => default;

    /// <summary>A field the patch sets; a null value clears it.</summary>
    public static PatchValue<T> Of(T value) => new(value);

    public bool IsSpecified { get; }

    /// <summary>The value sent; default of T when the field is unspecified or cleared.</summary>
    public T Value { get; }

    /// <summary>True for a field that was sent as null.</summary>
    public bool IsClear => IsSpecified && Value is null;
}
