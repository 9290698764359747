using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Ixrovik.Contentful.Cda;

namespace Ixrovik.Contentful.Cma;

/// <summary>
/// A content type's editor interface as the management API returns it: the controls that carry
/// each field's help text and the editor layout that groups fields into sections.
/// </summary>
public sealed class CmaEditorInterface
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public CdaSys Sys { get; set; } = new();

    /// <summary>One control a field: its field id, widget and settings (help text among them).</summary>
    public JsonArray? Controls { get; set; }

    /// <summary>The groups the editor shows, in order, each naming its fields.</summary>
    public JsonArray? EditorLayout { get; set; }

    /// <summary>The content type the interface belongs to.</summary>
    [JsonIgnore]
    public string ContentTypeId => Sys.ContentType?.Sys.Id ?? "";

    /// <summary>
    /// Reads an editor interface document; null when it is not one or names no content type.
    /// </summary>
    public static CmaEditorInterface? FromDocument(JsonObject document)
    {
        ArgumentNullException.ThrowIfNull(document);
        CmaEditorInterface? editorInterface;
        try
        {
            editorInterface = document.Deserialize<CmaEditorInterface>(Json);
        }
        catch (JsonException)
        {
            return null;
        }
        return editorInterface is null || string.IsNullOrWhiteSpace(editorInterface.ContentTypeId)
            ? null
            : editorInterface;
    }

    /// <summary>The help text the field's control states; null where none is stated.</summary>
    public string? HelpTextOf(string fieldId)
    {
        foreach (var control in Controls?.OfType<JsonObject>() ?? [])
        {
            if (control["fieldId"]?.GetValue<string>() != fieldId) continue;
            var help = control["settings"]?["helpText"] is JsonValue value && value.TryGetValue<string>(out var text)
                ? text
                : null;
            return string.IsNullOrWhiteSpace(help) ? null : help;
        }
        return null;
    }

    /// <summary>
    /// Where the editor layout places the field: its top-level group, that group's position and
    /// the field's position among the group's fields; null where the layout does not place it.
    /// </summary>
    public FieldPlacement? PlacementOf(string fieldId)
    {
        if (EditorLayout is null) return null;
        var sectionOrder = 0;
        foreach (var group in EditorLayout.OfType<JsonObject>())
        {
            var fields = new List<string>();
            CollectFields(group, fields);
            var position = fields.IndexOf(fieldId);
            if (position >= 0)
            {
                var name = group["name"]?.GetValue<string>();
                var section = string.IsNullOrWhiteSpace(name) ? group["groupId"]?.GetValue<string>() : name;
                return string.IsNullOrWhiteSpace(section)
                    ? new FieldPlacement(null, null, position)
                    : new FieldPlacement(section, sectionOrder, position);
            }
            sectionOrder++;
        }
        return null;
    }

    // Nested groups (field sets) count as part of the top-level group they sit in.
    private static void CollectFields(JsonObject group, List<string> fields)
    {
        foreach (var item in group["items"] as JsonArray ?? [])
        {
            if (item is not JsonObject member) continue;
            if (member["fieldId"] is JsonValue id && id.TryGetValue<string>(out var fieldId))
                fields.Add(fieldId);
            else
                CollectFields(member, fields);
        }
    }

    /// <summary>A field's place in the editor layout.</summary>
    public sealed record FieldPlacement(string? Section, int? SectionOrder, int SortOrder);
}
