namespace Ixrovik.Contentful.Cda;

/// <summary>
/// One field of a Contentful content type: its id, name, field type, link type and the item
/// shape of an array, with its validations and its flags.
/// </summary>
public sealed class CdaContentTypeField
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Type { get; set; } = "";

    public string? LinkType { get; set; }

    public bool Localized { get; set; }

    public bool Required { get; set; }

    public bool Disabled { get; set; }

    public bool Omitted { get; set; }

    public CdaFieldItems? Items { get; set; }

    public List<CdaValidation>? Validations { get; set; }

    /// <summary>
    /// True for an enabled, shown field that holds one plain value: a symbol, text, number,
    /// integer, date or boolean.
    /// </summary>
    public static bool IsWritableScalar(CdaContentTypeField field) =>
        field is { Disabled: false, Omitted: false }
        && field.Type is CdaFieldTypes.Symbol or CdaFieldTypes.Text or CdaFieldTypes.Integer
            or CdaFieldTypes.Number or CdaFieldTypes.Date or CdaFieldTypes.Boolean;
}
