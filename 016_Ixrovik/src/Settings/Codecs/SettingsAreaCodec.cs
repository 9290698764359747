/*
 * Defines the data carriers used when importing, preparing and pruning settings documents.
 * KeyedSettingsDocument wraps a stored document with an identity, an order key and a sort order
 * read from its JSON. PreparedSettingsDocuments holds a list of these wrappers tagged with a codec
 * key.
 */
namespace Ixrovik.Settings.Codecs;

public sealed class SettingsImportClassification
{
    public SettingsImportDisposition Disposition { get; set; }
    public Ixrovik.Settings.Sql.SettingsDocument? Document { get; set; }
}

public sealed class SettingsPruneAction
{
    public SettingsPruneActionKind Kind { get; set; }
    public string Area { get; set; } = string.Empty;
    public Guid Id { get; set; }
    public int ExpectedRevision { get; set; }
    public string? Json { get; set; }
}

public sealed class PreparedSettingsDocuments
{
    /// <summary>
    /// The constructor is internal, so only code in this assembly can build a prepared set.
    /// </summary>
    internal PreparedSettingsDocuments(string codecKey, IReadOnlyList<KeyedSettingsDocument> documents)
    {
        CodecKey = codecKey;
        Documents = documents;
    }

    internal string CodecKey { get; }
    internal IReadOnlyList<KeyedSettingsDocument> Documents { get; }
    public int Count => Documents.Count;
}

internal sealed class KeyedSettingsDocument
{
    private KeyedSettingsDocument(Ixrovik.Settings.Sql.SettingsDocument document, string identity, string orderKey, int sortOrder)
    {
        Document = document;
        Identity = identity;
        OrderKey = orderKey;
        SortOrder = sortOrder;
    }

    public Ixrovik.Settings.Sql.SettingsDocument Document { get; }
    public string Identity { get; }
    public string OrderKey { get; }
    public int SortOrder { get; }

    public static KeyedSettingsDocument Create(Ixrovik.Settings.Sql.SettingsDocument document, string area, string? identityProperty)
    {
        // The identity defaults to the document id in hyphenated "D" form, for example 36
        // characters such as "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx".
        string identity = document.Id.ToString("D");
        string orderKey = string.Empty;
        int sortOrder = 0;

        // The JSON is parsed only when an identity property is given or the area orders by JSON,
        // so other documents never need valid JSON here. When it is parsed, malformed JSON makes
        // JsonDocument.Parse throw.
        if (!string.IsNullOrWhiteSpace(identityProperty) || SettingsAreaOrdering.OrdersByJson(area))
        {
            using System.Text.Json.JsonDocument parsed = System.Text.Json.JsonDocument.Parse(document.Json);

            // A root that is an array or a scalar keeps all three defaults.
            if (parsed.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // The property name match is case-sensitive. For example, identityProperty "Title"
                // with {"Title":"Home"} gives identity "Home", while a number or a blank string
                // keeps the id.
                if (!string.IsNullOrWhiteSpace(identityProperty)
                    && parsed.RootElement.TryGetProperty(identityProperty!, out System.Text.Json.JsonElement identityValue)
                    && identityValue.ValueKind == System.Text.Json.JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(identityValue.GetString()))
                {
                    identity = identityValue.GetString()!;
                }

                if (parsed.RootElement.TryGetProperty("Key", out System.Text.Json.JsonElement keyValue)
                    && keyValue.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    orderKey = keyValue.GetString() ?? string.Empty;
                }

                // SortOrder is taken only when it fits an Int32, so values such as 3.5 or
                // 5000000000 leave 0.
                if (parsed.RootElement.TryGetProperty("SortOrder", out System.Text.Json.JsonElement sortValue)
                    && sortValue.TryGetInt32(out int parsedSortOrder))
                {
                    sortOrder = parsedSortOrder;
                }
            }
        }

        return new KeyedSettingsDocument(document, identity, orderKey, sortOrder);
    }

    /// <summary>
    /// Builds a separate SettingsDocument with the four properties copied, so setting properties on
    /// the copy leaves Document unchanged.
    /// </summary>
    public Ixrovik.Settings.Sql.SettingsDocument Clone() => new()
    {
        Area = Document.Area,
        Id = Document.Id,
        Json = Document.Json,
        Revision = Document.Revision,
    };
}
