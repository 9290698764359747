using System.Linq;
using System.Text.RegularExpressions;

namespace Ixrovik.Settings;

/// <summary>
/// The org-wide set of comment tags, administered in the settings app: create a tag, rename it or
/// recolor it, delete it, and set the order it is offered in.
/// </summary>
public sealed class CommentTagAdministration
{
    /// <summary>Longest tag name, shared by the admin form and the comment tag field.</summary>
    public const int MaxKeyLength = 50;

    /// <summary>Longest label, shared by the admin form and the comment tag field.</summary>
    public const int MaxLabelLength = 50;

    /// <summary>
    /// A tag name, lower-case letters and digits joined by single hyphens.
    /// </summary>
    private static readonly Regex KeyPattern = new(@"^[a-z0-9]+(?:-[a-z0-9]+)*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Only the six-digit form with a leading '#' is accepted, so "#fff" or "2563eb" are refused;
    /// case is folded after the match.
    /// </summary>
    private static readonly Regex ColorPattern = new(@"^#[0-9a-fA-F]{6}$", RegexOptions.CultureInvariant);

    private readonly ICommentTagStore _tags;

    /// <summary>Throws when <paramref name="tags"/> is null.</summary>
    public CommentTagAdministration(ICommentTagStore tags)
    {
        // Failing here keeps every later method free of a null check on the store.
        _tags = tags ?? throw new ArgumentNullException(nameof(tags));
    }

    /// <summary>
    /// The tags in the order they are offered, and the fallback color.
    /// </summary>
    public CommentTagsAnswer Read()
    {
        return new CommentTagsAnswer
        {
            Tags = _tags.GetAll().Select(CommentTagDto.From).ToList(),
            DefaultColor = CommentTagConfig.DefaultColor
        };
    }

    /// <summary>
    /// Create the tag the request names when it has no id, otherwise rename and recolor that one, and
    /// return its id.
    /// </summary>
    /// <remarks>
    /// Only a create takes a key: a tag's key is fixed once the tag exists.
    /// </remarks>
    /// <exception cref="ArgumentNullException">When <paramref name="request"/> is null.</exception>
    /// <exception cref="CommentTagRefusedException">
    /// When the request breaks a rule, the key is taken, or the id names no tag.
    /// </exception>
    public Guid Save(CommentTagRequest request)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // The whole set is read once and every uniqueness and sort-order check below runs against
        // this snapshot.
        var tags = _tags.GetAll();
        // Label and color are validated before the create/update branch, so a bad label is refused
        // even when the id names no tag.
        var label = Label(request.Label);
        var color = Color(request.Color);
        var key = Trimmed(request.Key);

        if (string.IsNullOrWhiteSpace(request.Id))
        {
            // Key checks run only on a create; an update ignores the key except to refuse a
            // changed one.
            if (key.Length == 0)
            {
                throw Refuse("comment-tag-key-required", "Give the tag a key.");
            }

            if (key.Length > MaxKeyLength || !KeyPattern.IsMatch(key))
            {
                throw Refuse(
                    "comment-tag-key-invalid",
                    $"The key is lower-case letters, digits and single hyphens, at most {MaxKeyLength} characters, such as \"needs-legal\".");
            }

            // Keys compare case-insensitively, so "Legal" is taken when "legal" exists, even
            // though the pattern already allows only lower case.
            if (tags.Any(tag => string.Equals(tag.Key, key, StringComparison.OrdinalIgnoreCase)))
            {
                throw Refuse("comment-tag-key-taken", "There is already a tag with the key \"" + key + "\".");
            }

            // An empty id as self means no existing tag is excused from the label check.
            EnsureLabelFree(tags, label, self: SettingsId.Empty);

            var create = new CommentTagConfig
            {
                Key = key,
                Label = label,
                Color = color,
                SortOrder = (tags.Count == 0 ? 0 : tags.Max(tag => tag.SortOrder)) + 100
            };
            var created = _tags.Create(create);
            return created.Value;
        }

        // An unparseable id or the all-zero guid is treated like an id naming no tag.
        var target = Guid.TryParse(request.Id, out var id) && id != Guid.Empty
            ? _tags.Get(new SettingsId(id))
            : null;
        if (target == null)
        {
            throw Refuse("comment-tag-not-found", "This tag no longer exists.");
        }

        // An empty key on an update is allowed and means "keep it"; only a different non-empty key
        // is refused, compared case-sensitively.
        if (key.Length > 0 && !string.Equals(key, target.Key, StringComparison.Ordinal))
        {
            throw Refuse("comment-tag-key-fixed", "A tag's key cannot change once the tag exists.");
        }

        // The tag's own id is excluded, so saving a tag with its current label does not collide
        // with itself.
        EnsureLabelFree(tags, label, target.Id);
        target.Label = label;
        target.Color = color;
        _tags.Update(target);
        return target.Id.Value;
    }

    /// <summary>
    /// Remove the tag.
    /// </summary>
    public void Delete(Guid id)
    {
        // The all-zero guid is ignored without touching the store.
        if (id != Guid.Empty)
        {
            _tags.Delete(new SettingsId(id));
        }
    }

    /// <summary>
    /// Put the tags in the order given.
    /// </summary>
    /// <remarks>
    /// The ids must name every tag exactly once, otherwise the request is refused and has to be made
    /// again out of a fresh read.
    /// </remarks>
    public void Reorder(IReadOnlyList<string> ids)
    {
        var ordered = new List<SettingsId>();
        // A null list is treated as empty; it passes only when there are no tags at all.
        foreach (var raw in ids ?? Array.Empty<string>())
        {
            if (!Guid.TryParse(raw, out var id) || id == Guid.Empty)
            {
                throw Refuse("comment-tag-order-invalid", "The order names a tag that is not one.");
            }

            ordered.Add(new SettingsId(id));
        }

        var current = new HashSet<SettingsId>(_tags.GetAll().Select(tag => tag.Id));
        var distinct = new HashSet<SettingsId>(ordered);
        // Refused on a duplicate id, a missing or extra tag, or an id not in the store; any of
        // these means the order was built from a stale read.
        if (distinct.Count != ordered.Count || ordered.Count != current.Count || !ordered.All(current.Contains))
        {
            throw Refuse("comment-tag-order-stale", "The tags changed since the page was loaded. Reload and try again.");
        }

        _tags.Reorder(ordered);
    }

    private static string Label(string? raw)
    {
        var label = Trimmed(raw);
        if (label.Length == 0)
        {
            throw Refuse("comment-tag-label-required", "Give the tag a label.");
        }

        // One line, without commas.
        if (label.Length > MaxLabelLength || label.IndexOf(',') >= 0 || label.Any(char.IsControl))
        {
            throw Refuse("comment-tag-label-invalid", $"The label is one line of at most {MaxLabelLength} characters, without commas.");
        }

        return label;
    }

    private static string? Color(string? raw)
    {
        var color = Trimmed(raw);
        if (color.Length == 0)
        {
            // An empty or whitespace color stores null, so the tag shows the fallback color.
            return null;
        }

        if (!ColorPattern.IsMatch(color))
        {
            throw Refuse("comment-tag-color-invalid", "The color is a hex color such as #2563eb.");
        }

        // Stored lower-case, so "#2563EB" and "#2563eb" are saved the same.
        return color.ToLowerInvariant();
    }

    private static void EnsureLabelFree(IReadOnlyList<CommentTagConfig> all, string label, SettingsId self)
    {
        // Labels are unique across the set, ignoring case.
        if (all.Any(tag => tag.Id != self && string.Equals(tag.EffectiveLabel.Trim(), label, StringComparison.OrdinalIgnoreCase)))
        {
            throw Refuse("comment-tag-label-taken", "There is already a tag labelled \"" + label + "\".");
        }
    }

    private static string Trimmed(string? value) => (value ?? string.Empty).Trim();

    private static CommentTagRefusedException Refuse(string code, string message) => new(code, message);
}

/// <summary>
/// The save was refused because the request broke a rule: the code tells the admin which field to
/// point at, the message is shown under it.
/// </summary>
public sealed class CommentTagRefusedException : InvalidOperationException
{
    public CommentTagRefusedException(string code, string message) : base(message)
    {
        Code = code;
    }

    /// <summary>Machine-readable reason, such as "comment-tag-key-taken".</summary>
    public string Code { get; }
}

/// <summary>REST answer for the tag set and the fallback color.</summary>
[PreserveNames]
public sealed class CommentTagsAnswer
{
    /// <summary>Tags in the order they are offered.</summary>
    [Newtonsoft.Json.JsonProperty("tags")]
    public List<CommentTagDto> Tags { get; set; } = new();

    /// <summary>Color a tag falls back to.</summary>
    [Newtonsoft.Json.JsonProperty("defaultColor")]
    public string DefaultColor { get; set; } = CommentTagConfig.DefaultColor;
}

/// <summary>REST shape of one tag as offered in the comment composer.</summary>
[PreserveNames]
public sealed class CommentTagDto
{
    internal static CommentTagDto From(CommentTagConfig tag) => new()
    {
        Id = tag.Id.Value.ToString("D"),
        Key = tag.Key ?? string.Empty,
        Label = tag.EffectiveLabel,
        // An unset color is sent as empty.
        Color = tag.Color ?? string.Empty
    };

    /// <summary>The tag's id as a plain guid.</summary>
    [Newtonsoft.Json.JsonProperty("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>Lower-case hyphenated name every comment holds.</summary>
    [Newtonsoft.Json.JsonProperty("key")]
    public string Key { get; set; } = string.Empty;

    /// <summary>Label the composer offers, the key when unset.</summary>
    [Newtonsoft.Json.JsonProperty("label")]
    public string Label { get; set; } = string.Empty;

    /// <summary>Hex color of the chip, empty when unset.</summary>
    [Newtonsoft.Json.JsonProperty("color")]
    public string Color { get; set; } = string.Empty;
}

/// <summary>Create or update request: an empty <see cref="Id"/> creates, anything else updates that tag.</summary>
[PreserveNames]
public sealed class CommentTagRequest
{
    /// <summary>Tag to update; null or empty creates one.</summary>
    [Newtonsoft.Json.JsonProperty("id")]
    public string? Id { get; set; }

    /// <summary>Key for a create; a tag's key is fixed once the tag exists.</summary>
    [Newtonsoft.Json.JsonProperty("key")]
    public string? Key { get; set; }

    /// <summary>Label the composer offers.</summary>
    [Newtonsoft.Json.JsonProperty("label")]
    public string? Label { get; set; }

    /// <summary>Hex chip color, such as #2563eb; an empty value leaves it unset.</summary>
    [Newtonsoft.Json.JsonProperty("color")]
    public string? Color { get; set; }
}

/// <summary>
/// Ids in the order to put the tags in. The set of ids must match the current tags.
/// </summary>
[PreserveNames]
public sealed class CommentTagOrderRequest
{
    /// <summary>Every tag id, arranged in the order they should be offered in.</summary>
    [Newtonsoft.Json.JsonProperty("ids")]
    public List<string>? Ids { get; set; }
}
