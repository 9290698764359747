/*
 * Holds the field type names that a content type's fields state, as string constants, so code that
 * reads a content model compares each field's type against one shared spelling.
 */
namespace Ixrovik.Contentful.Cda;

/// <summary>The field type names a Contentful content type states (<c>fields[].type</c>).</summary>
public static class CdaFieldTypes
{
    public const string Symbol = "Symbol";
    public const string Text = "Text";
    public const string RichText = "RichText";
    public const string Integer = "Integer";
    public const string Number = "Number";
    public const string Date = "Date";
    public const string Boolean = "Boolean";
    public const string Location = "Location";
    public const string Object = "Object";
    public const string Link = "Link";
    public const string ResourceLink = "ResourceLink";
    /// <summary>
    /// The type whose single item shape CdaFieldItems describes.
    /// </summary>
    public const string Array = "Array";
}
