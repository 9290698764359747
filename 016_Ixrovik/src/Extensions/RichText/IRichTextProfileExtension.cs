using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.RichText;

/// <summary>Resolves one rich-text field's editor profile.</summary>
public interface IRichTextProfileExtension : IContentExtension
{
    /// <summary>
    /// The toolbar profile depends on both the source item and the field id.
    /// </summary>
    RichTextToolbarProfile ProfileOf(ContentRef source, Guid field);
}

/// <summary>One authored toolbar entry's display form.</summary>
public enum RichTextToolbarDisplay { Buttons, Dropdown }

/// <summary>The link kinds a rich-text editor may create.</summary>
public static class RichTextLinkKinds
{
    /// <summary>
    /// Stable link-kind strings that editors and clients compare against.
    /// </summary>
    public const string Web = "web";
    public const string Entry = "entry";
    public const string Asset = "asset";
}
