/*
 * Parses image-transform parameters from a request query into an immutable value. The value then
 * reports whether any transform applies, builds a cache-key fragment, computes the output size and
 * resolves the background colour. Numbers that are missing, unparsable or not positive become 0,
 * and 0 means "not set".
 */
using System;
using System.Drawing;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace Ixrovik.Server.Media;

internal readonly record struct MediaTransformOptions(int Width, int Height, int MaxWidth, int MaxHeight, bool Thumbnail, string BackgroundColor, int RegionX, int RegionY, int RegionWidth, int RegionHeight, bool Crop, string ClipHorizontal, string ClipVertical)
{
    /// <summary>
    /// "thn" accepts "1" or "true" in any case, while "crop" accepts only "1". Missing text
    /// parameters become empty strings.
    /// </summary>
    public static MediaTransformOptions FromQuery(IQueryCollection query) => new(
        ParseInt(query["w"]),
        ParseInt(query["h"]),
        ParseInt(query["mw"]),
        ParseInt(query["mh"]),
        query["thn"] == "1" || string.Equals(query["thn"], "true", StringComparison.OrdinalIgnoreCase),
        query["bc"].ToString(),
        ParseNonNegativeInt(query["rx"]),
        ParseNonNegativeInt(query["ry"]),
        ParseInt(query["rw"]),
        ParseInt(query["rh"]),
        query["crop"] == "1",
        query["ch"].ToString(),
        query["cv"].ToString());

    public bool HasRegion => RegionWidth > 0 && RegionHeight > 0;

    /// <summary>
    /// The clip parameters are left out, so on their own they do not count as a transformation.
    /// </summary>
    public bool HasTransformations => Width > 0 || Height > 0 || MaxWidth > 0 || MaxHeight > 0 || Thumbnail || BackgroundColor.Length > 0 || HasRegion || Crop;

    /// <summary>
    /// Every field is included, so two option sets that differ in any parameter give different
    /// cache keys.
    /// </summary>
    public string CacheKeyPart => $"w{Width}|h{Height}|mw{MaxWidth}|mh{MaxHeight}|t{(Thumbnail ? 1 : 0)}|bc{BackgroundColor}|r{RegionX},{RegionY},{RegionWidth},{RegionHeight}|c{(Crop ? 1 : 0)}|ch{ClipHorizontal}|cv{ClipVertical}";

    /// <summary>
    /// The smallest scale among the set constraints wins. Max bounds are capped at 1 so they never
    /// enlarge the image, but Width and Height may upscale it. For a 400x200 source with w=100 and
    /// mh=80, the scale is min(0.25, 0.4) = 0.25, giving 100x50.
    /// </summary>
    public (int Width, int Height) GetTargetSize(int sourceWidth, int sourceHeight)
    {
        var scale = double.MaxValue;
        if (Width > 0)
        {
            scale = Math.Min(scale, (double)Width / sourceWidth);
        }

        if (Height > 0)
        {
            scale = Math.Min(scale, (double)Height / sourceHeight);
        }

        if (MaxWidth > 0)
        {
            scale = Math.Min(scale, Math.Min(1, (double)MaxWidth / sourceWidth));
        }

        if (MaxHeight > 0)
        {
            scale = Math.Min(scale, Math.Min(1, (double)MaxHeight / sourceHeight));
        }

        if (scale == double.MaxValue)
        {
            // With no size constraint, a thumbnail fits within 150x150 without enlarging. A
            // 600x300 source gives scale 0.25 and an output of 150x75.
            scale = Thumbnail ? Math.Min(1, Math.Min(150.0 / sourceWidth, 150.0 / sourceHeight)) : 1;
        }

        return (Math.Max(1, (int)Math.Round(sourceWidth * scale)), Math.Max(1, (int)Math.Round(sourceHeight * scale)));
    }

    public Color? GetBackgroundColor()
    {
        if (string.IsNullOrWhiteSpace(BackgroundColor))
        {
            return null;
        }

        var color = BackgroundColor.Trim().TrimStart('#');
        // Six hex digits get an opaque "FF" alpha prefix, so "#336699" becomes "FF336699". Eight
        // digits are read as alpha followed by RGB. Any other value is tried as a known colour
        // name, and null is returned if none matches.
        if ((color.Length == 6 || color.Length == 8) && color.All(Uri.IsHexDigit))
        {
            return Color.FromArgb((int)Convert.ToUInt32(color.Length == 6 ? "FF" + color : color, 16));
        }

        var named = Color.FromName(color);
        return named.IsKnownColor ? named : null;
    }

    private static int ParseInt(string? value) => int.TryParse(value, out var number) && number > 0 ? number : 0;

    /// <summary>
    /// Region offsets accept 0, while region sizes must be positive.
    /// </summary>
    private static int ParseNonNegativeInt(string? value) => int.TryParse(value, out var number) && number >= 0 ? number : 0;
}
