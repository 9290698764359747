using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Media;

/// <summary>How a media-carrying field exchanges its medium — owned by the native Sitecore behaviour.</summary>
public interface IMediaFieldCodecExtension : IContentExtension
{
    /// <summary>A field's media shape — none, a single medium, or a rendition set.</summary>
    MediaFieldShape ShapeOf(MediaFieldFacts field);

    /// <summary>The medium or renditions a field already carries.</summary>
    IReadOnlyList<MediaFieldMedium> MediaOf(MediaFieldFacts field, string? value);

    /// <summary>A field's next native value carrying the given medium and alt text.</summary>
    string? ValueFor(MediaFieldFacts field, string? currentValue, Guid? medium, string? altText, string? renditionName);

    /// <summary>The reason a field cannot carry the given media value, null when it can.</summary>
    string? FormatRefusal(MediaFieldFacts field, string? value);
}

/// <summary>A media-carrying field's shape.</summary>
public enum MediaFieldShape
{
    /// <summary>
    /// The field carries no medium.
    /// </summary>
    None,
    /// <summary>
    /// The field carries exactly one medium.
    /// </summary>
    Medium,
    /// <summary>
    /// The field carries a named set of renditions.
    /// </summary>
    Renditions,
}

/// <summary>A medium's kind.</summary>
public enum MediaFieldMediumKind
{
    Image,
    Video,
}
