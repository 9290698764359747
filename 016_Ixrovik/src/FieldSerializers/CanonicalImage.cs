using Ixrovik.Content.Contracts;
using System;
using System.Collections.Generic;

namespace Ixrovik.FieldSerializers;

/// <summary>
/// An image value — one asset reference, or named renditions, and the look the media wears on its
/// page.
/// </summary>
public sealed class CanonicalImage
{
    /// <summary>Every member an image holds, in its canonical order.</summary>
    public static readonly string[] MemberNames =
    {
        "asset", "alt", "width", "height", "variants", "loop", "autoplay"
    };

    /// <summary>
    /// Throws ArgumentException for a non-asset reference, a null variant, or an asset together
    /// with variants. An empty variants sequence is kept as an empty list, not as null.
    /// </summary>
    public CanonicalImage(ContentReferenceValue? asset = null, string? alt = null,
        string? width = null, string? height = null, IEnumerable<CanonicalImageVariant>? variants = null,
        bool loop = false, bool autoplay = false)
    {
        if (asset is not null && asset.Kind != ContentReferenceKind.Asset)
        {
            throw new ArgumentException("An image names an asset reference.", nameof(asset));
        }
        // The variants are copied into a new list, so later changes to the caller's sequence do
        // not show in the image.
        var renditions = variants is null ? null : new List<CanonicalImageVariant>(variants);
        if (renditions is not null && renditions.Contains(null!))
        {
            throw new ArgumentException("An image holds no null variant.", nameof(variants));
        }
        if (asset is not null && renditions is not null)
        {
            throw new ArgumentException("An image names its asset or its variants, not both.", nameof(variants));
        }

        Asset = asset;
        // Empty strings become null, so FormatImage never writes an empty alt, width or height.
        Alt = string.IsNullOrEmpty(alt) ? null : alt;
        Width = string.IsNullOrEmpty(width) ? null : width;
        Height = string.IsNullOrEmpty(height) ? null : height;
        Variants = renditions?.AsReadOnly();
        Loop = loop;
        Autoplay = autoplay;
    }

    public ContentReferenceValue? Asset { get; }

    public string? Alt { get; }

    public string? Width { get; }

    public string? Height { get; }

    public IReadOnlyList<CanonicalImageVariant>? Variants { get; }

    /// <summary>Whether media that plays loops.</summary>
    public bool Loop { get; }

    /// <summary>Whether media that plays starts on its own.</summary>
    public bool Autoplay { get; }

    /// <summary>
    /// The asset itself, or else the first rendition's asset.
    /// </summary>
    public ContentReferenceValue? PrimaryAsset
    {
        get
        {
            // The first variant that has an asset wins; variants carrying only a video or a crop
            // are skipped. A video is never returned, and the result is null when no variant has
            // an asset.
            if (Asset is not null)
            {
                return Asset;
            }
            if (Variants is not null)
            {
                foreach (var variant in Variants)
                {
                    if (variant.Asset is not null)
                    {
                        return variant.Asset;
                    }
                }
            }
            return null;
        }
    }
}

/// <summary>
/// One rendition of an image under its name — the file it draws and the slice it shows of it.
/// </summary>
public sealed class CanonicalImageVariant
{
    /// <summary>Every member a rendition holds, in its canonical order.</summary>
    public static readonly string[] MemberNames = { "name", "asset", "video", "crop" };

    public CanonicalImageVariant(string name, ContentReferenceValue? asset = null, ContentReferenceValue? video = null,
        CanonicalCrop? crop = null)
    {
        // Name is required but may be empty. Asset and video, when given, must be Asset-kind
        // references.
        if (asset is not null && asset.Kind != ContentReferenceKind.Asset)
        {
            throw new ArgumentException("A rendition names an asset reference.", nameof(asset));
        }
        if (video is not null && video.Kind != ContentReferenceKind.Asset)
        {
            throw new ArgumentException("A rendition's video is an asset reference.", nameof(video));
        }
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Asset = asset;
        Video = video;
        Crop = crop;
    }

    public string Name { get; }

    public ContentReferenceValue? Asset { get; }

    /// <summary>The video asset this rendition carries.</summary>
    public ContentReferenceValue? Video { get; }

    public CanonicalCrop? Crop { get; }
}

/// <summary>
/// The slice an image variant shows, as four finite numbers.
/// </summary>
public sealed class CanonicalCrop
{
    /// <summary>Every member a crop holds, in its canonical order.</summary>
    public static readonly string[] MemberNames = { "x", "y", "width", "height" };

    public CanonicalCrop(double x, double y, double width, double height)
    {
        // Only NaN and infinity are refused; negative or zero sizes pass. The exception names x
        // whichever of the four numbers failed.
        foreach (var number in new[] { x, y, width, height })
        {
            if (double.IsNaN(number) || double.IsInfinity(number))
            {
                throw new ArgumentOutOfRangeException(nameof(x), "A crop is four finite numbers.");
            }
        }
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public double X { get; }

    public double Y { get; }

    public double Width { get; }

    public double Height { get; }
}
