/*
 * Holds the editor alias strings, spelled exactly as the codec expects them, plus one media type
 * key, and has no logic of its own.
 */
using System;

namespace Ixrovik.Umbraco.Codecs;

/// <summary>
/// The property editor aliases the codec recognises, and the key of the image media type.
/// </summary>
internal static class UmbracoEditorAliases
{
    /// <summary>
    /// Each alias is a const, so its text is copied into every place that uses it at compile time,
    /// and changing one means rebuilding whatever reads it.
    /// </summary>
    public const string TextBox = "Umbraco.TextBox";

    public const string TextArea = "Umbraco.TextArea";

    public const string RichText = "Umbraco.RichText";

    public const string TinyMce = "Umbraco.TinyMCE";

    public const string TrueFalse = "Umbraco.TrueFalse";

    public const string DateTime = "Umbraco.DateTime";

    public const string Integer = "Umbraco.Integer";

    public const string Decimal = "Umbraco.Decimal";

    public const string Slider = "Umbraco.Slider";

    public const string MediaPicker3 = "Umbraco.MediaPicker3";

    public const string ContentPicker = "Umbraco.ContentPicker";

    public const string MultiNodeTreePicker = "Umbraco.MultiNodeTreePicker";

    public const string MultiUrlPicker = "Umbraco.MultiUrlPicker";

    /// <summary>
    /// This alias contains two dots but is still a single alias string.
    /// </summary>
    public const string DropDownFlexible = "Umbraco.DropDown.Flexible";

    public const string RadioButtonList = "Umbraco.RadioButtonList";

    public const string CheckBoxList = "Umbraco.CheckBoxList";

    public const string Tags = "Umbraco.Tags";

    public const string BlockGrid = "Umbraco.BlockGrid";

    public const string BlockList = "Umbraco.BlockList";

    public const string ImageCropper = "Umbraco.ImageCropper";

    public const string UploadField = "Umbraco.UploadField";

    public const string Label = "Umbraco.Label";

    public const string ColorPicker = "Umbraco.ColorPicker";

    public const string DateTimeWithTimeZone = "Umbraco.DateTimeWithTimeZone";

    public const string MemberPicker = "Umbraco.MemberPicker";

    public const string ListView = "Umbraco.ListView";

    /// <summary>
    /// C# does not allow a Guid to be a const, so this key is static readonly and is set once when
    /// the class is first used.
    /// </summary>
    public static readonly Guid ImageMediaTypeKey = new("cc07b313-0843-4aa8-bbda-871c8da728c8");
}
