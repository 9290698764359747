/*
 * Converts content items between a store's exports and serialized archives, and writes parsed
 * archives back into a writable store. For output, public methods wrap descriptors as Node
 * coordinates, and ContentSnapshot reads each export through ContractExportReads, maps it into
 * SerializedItem rows and walks store children under the export filters. Values the archive cannot
 * carry are kept as sentences in Refused. Parsing splits multi-document YAML on marker lines and
 * hides marker-shaped lines inside block scalars behind per-document tokens before reading, then
 * puts the markers back into field values. Import resolves the target backend once, renames items,
 * gathers the subtree breadth-first, picks a version to read back, runs the backend import
 * synchronously and turns its outcome into a receipt or an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using HtmlAgilityPack;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Serialization;
using Ixrovik.Export;
using Ixrovik.Utils.Yaml;

namespace Ixrovik.Utils;

/// <summary>
/// Holds no instance state: each public call creates its own ContentSnapshot or works only on its
/// arguments and ContractExportReads.
/// </summary>
public class ItemYamlSerializer
{
    // 256 is deep enough for any locally authored tree while still preventing unbounded traversal of malformed archives.
    private const int ImportDepthLimit = 256;

    /// <summary>
    /// A null set or a null Items list leaves the input untouched. Null entries are skipped, and
    /// every other item's Name is overwritten in place, so the caller's objects are changed.
    /// </summary>
    public static void NormalizeItemNamesForRestore(SerializedItems serializedItems)
    {
        if (serializedItems?.Items == null)
        {
            return;
        }

        foreach (var item in serializedItems.Items.Where(x => x != null))
        {
            item.Name = GetValidItemName(item.Name);
        }
    }

    /// <summary>
    /// Restore uses the same item-name policy as content import.
    /// </summary>
    private static string GetValidItemName(string name)
    {
        // The name is normalized before it is passed to the proposal, and normalized again
        // afterwards, so whatever ProposeValidItemName returns is also held to the restore policy.
        return ItemNameRestorePolicy.Normalize(RestoreFormats.ProposeValidItemName(ItemNameRestorePolicy.Normalize(name)));
    }

    /// <summary>
    /// Serialize a single item
    /// </summary>
    /// <param name="item">Item to serialize</param>
    /// <param name="singleVersion">Serialize only the item's own version</param>
    /// <returns>The serialized item, or null when there is no item</returns>
    public SerializedItem SerializeSingleItem(ContentItemDescriptor item, bool singleVersion)
    {
        // Each call uses a fresh snapshot. Node.Of turns the descriptor's store name into a store
        // id before any read.
        if (item != null)
        {
            return new ContentSnapshot().SerializeSingleItem(Node.Of(item), singleVersion);
        }

        return null;
    }

    /// <summary>
    /// Serializes many descriptors, preserving each descriptor's exact content coordinate.
    /// </summary>
    public string SerializeItems(IReadOnlyList<ContentItemDescriptor> items, bool includeChildren, IEnumerable<IItemExportFilter> filters = null)
    {
        // A null list counts as empty and null entries are skipped. There is no de-duplication, so
        // an item reachable from two listed descriptors is written twice. Filters are only tested
        // against children, never against the listed items themselves. Both branches pass
        // singleVersion false, so every version of each locale is included. The result is JSON,
        // and Refused is left out of it by its JsonIgnore.
        var snapshot = new ContentSnapshot();
        var serializedItems = new List<SerializedItem>();

        foreach (var item in items ?? Array.Empty<ContentItemDescriptor>())
        {
            if (item == null)
            {
                continue;
            }

            if (includeChildren)
            {
                serializedItems.AddRange(snapshot.SerializeItem(
                    Node.Of(item), false, filters).Items);
            }
            else
            {
                // A null result means the store gave no export for this coordinate. The item is
                // dropped without any trace in the output.
                var serializedItem = snapshot.SerializeSingleItem(Node.Of(item), false);
                if (serializedItem != null)
                {
                    serializedItems.Add(serializedItem);
                }
            }
        }

        return JsonConvert.SerializeObject(new SerializedItems() { Items = serializedItems });
    }

    /// <summary>
    /// Unlike SerializeSingleItem, a null component yields an empty list instead of null. No export
    /// filters are passed here, so the whole child tree is serialized.
    /// </summary>
    public SerializedItems SerializeItem(ContentItemDescriptor component, bool singleVersion)
    {
        if (component != null)
        {
            return new ContentSnapshot().SerializeItem(
                Node.Of(component), singleVersion, null);
        }

        return new SerializedItems
        {
            Items = new List<SerializedItem>()
        };
    }

    /// <summary>
    /// The index given to onDocumentError is 1-based in split order, so the second document reports
    /// 2. A failing document is reported and skipped, and later documents are still parsed.
    /// Documents whose item has an empty Id are dropped without a report. DocumentCount counts
    /// every split document, including blank, failed and dropped ones.
    /// </summary>
    public ParsedYamlItems ParseYamlItems(string yaml, Action<int, Exception> onDocumentError = null)
    {
        var yamlDocuments = SplitYamlDocuments(yaml);
        var items = new SerializedItems
        {
            Items = new List<SerializedItem>()
        };

        for (int i = 0; i < yamlDocuments.Count; i++)
        {
            string yamlDocument = yamlDocuments[i];
            if (string.IsNullOrWhiteSpace(yamlDocument))
                continue;

            try
            {
                var item = ParseYamlDocument(yamlDocument);
                if (item.Id != Guid.Empty)
                    items.Items.Add(item);
            }
            catch (Exception ex)
            {
                onDocumentError?.Invoke(i + 1, ex);
            }
        }

        return new ParsedYamlItems
        {
            DocumentCount = yamlDocuments.Count,
            Items = items
        };
    }

    private static SerializedItem ParseYamlDocument(string yamlDocument)
    {
        var item = new SerializedItem();
        // Both tokens embed a new GUID per call, so each document gets its own pair.
        string docStartToken = "__IXROVIK_DOC_START_" + Guid.NewGuid().ToString("N") + "__";
        string docEndToken = "__IXROVIK_DOC_END_" + Guid.NewGuid().ToString("N") + "__";
        string yamlWithEscapedMarkers = EscapeDocumentMarkersInBlockScalars(yamlDocument, docStartToken, docEndToken);

        // Splitting removed the boundary lines, so a "---" start line is put back in front before
        // the document reader sees the text.
        using (var yamlReader = new StringReader("---" + Environment.NewLine + yamlWithEscapedMarkers))
        {
            item.ReadYaml(YamlItemDocuments.OpenReader(yamlReader));
        }

        // This must follow ReadYaml because the tokens only appear in field values after parsing.
        // Item names and paths are not restored, only field values.
        RestoreEscapedDocumentMarkers(item, docStartToken, docEndToken);

        // When no name was read, the last non-empty path segment is used. For example,
        // "/sitecore/content/Home/" gives "Home", and a path of only slashes gives null.
        if (string.IsNullOrEmpty(item.Name) && !string.IsNullOrEmpty(item.Path))
        {
            var pathParts = item.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            item.Name = pathParts.Length > 0 ? pathParts[pathParts.Length - 1] : null;
        }

        return item;
    }

    /// <summary>
    /// Only marker lines at column zero split documents, and they are removed from the output. Text
    /// before the first marker becomes a document of its own. Because a newline is only added once
    /// the builder holds text, leading empty lines are dropped. For example, "---\n\nID:
    /// a\n---\nID: b" yields two documents, "ID: a" and "ID: b".
    /// </summary>
    private static List<string> SplitYamlDocuments(string yaml)
    {
        var yamlDocuments = new List<string>();
        if (string.IsNullOrWhiteSpace(yaml)) return yamlDocuments;

        var currentDocument = new StringBuilder();
        using (var reader = new StringReader(yaml))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (IsDocumentBoundary(line))
                {
                    AddDocumentIfPresent(yamlDocuments, currentDocument);
                    continue;
                }

                if (currentDocument.Length > 0)
                    currentDocument.AppendLine();

                currentDocument.Append(line);
            }
        }

        AddDocumentIfPresent(yamlDocuments, currentDocument);

        return yamlDocuments;
    }

    private static void AddDocumentIfPresent(List<string> yamlDocuments, StringBuilder currentDocument)
    {
        // An empty builder, from two boundaries in a row or a leading marker, records no document.
        // Clear resets the builder for the next document.
        if (currentDocument.Length == 0) return;

        yamlDocuments.Add(currentDocument.ToString());
        currentDocument.Clear();
    }

    private static bool IsDocumentBoundary(string line)
    {
        if (string.IsNullOrEmpty(line)) return false;
        // A single leading byte-order mark is stripped, so the first line of a file saved with a
        // BOM still counts as a marker.
        if (line[0] == '\uFEFF') line = line.Substring(1);

        return IsDocumentMarker(line, "---") || IsDocumentMarker(line, "...");
    }

    private static bool IsDocumentMarker(string line, string marker)
    {
        // The marker must start at column zero and be followed by the end of the line, a space, a
        // tab or '#'. So "---", "--- # note" and "...\t" match, while "----", "---x" and " ---" do
        // not.
        if (!line.StartsWith(marker, StringComparison.Ordinal)) return false;
        if (line.Length == marker.Length) return true;

        char next = line[marker.Length];
        return next == ' ' || next == '\t' || next == '#';
    }

    /// <summary>
    /// This is a line-by-line state machine. After a block scalar header line, every following line
    /// indented deeper than the header is treated as content, and blank lines never end the block.
    /// Content that is exactly "---" or "..." after its indentation is replaced by the matching
    /// token with the indentation kept. For example, with a header at indent 4, the line "
    /// ---" becomes six spaces plus docStartToken. Content such as "--- x" is left as it is.
    /// </summary>
    private static string EscapeDocumentMarkersInBlockScalars(string yamlDocument, string docStartToken, string docEndToken)
    {
        var escaped = new StringBuilder();
        bool inBlockScalar = false;
        int blockScalarIndentation = -1;

        using (var reader = new StringReader(yamlDocument))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (inBlockScalar)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        int lineIndentation = GetIndentation(line);
                        // The first non-blank line at or left of the header's indentation closes
                        // the block. It then falls through to be written once as an ordinary line,
                        // and it may start a new block.
                        if (lineIndentation <= blockScalarIndentation)
                        {
                            inBlockScalar = false;
                            blockScalarIndentation = -1;
                        }
                        else
                        {
                            string content = line.Substring(lineIndentation);
                            if (string.Equals(content, "---", StringComparison.Ordinal))
                                line = new string(' ', lineIndentation) + docStartToken;
                            else if (string.Equals(content, "...", StringComparison.Ordinal))
                                line = new string(' ', lineIndentation) + docEndToken;
                        }
                    }

                    // While still inside the block, content lines skip the header check, so text
                    // such as "a: |" inside a scalar cannot open a nested block.
                    if (inBlockScalar)
                    {
                        AppendYamlLine(escaped, line);
                        continue;
                    }
                }

                AppendYamlLine(escaped, line);
                if (StartsBlockScalar(line))
                {
                    inBlockScalar = true;
                    blockScalarIndentation = GetIndentation(line);
                }
            }
        }

        return escaped.ToString();
    }

    private static void AppendYamlLine(StringBuilder builder, string line)
    {
        // Lines are joined with the platform newline and no trailing newline is added. An empty
        // first line adds nothing, so leading blank lines disappear.
        if (builder.Length > 0) builder.AppendLine();
        builder.Append(line);
    }

    /// <summary>
    /// The header is everything after the first colon of the trimmed line. It must begin with '|'
    /// or '&gt;' and may be followed only by digit, '+' or '-' indicators until a space, tab or
    /// '#'. For example, "Value: |-" and "Value: &gt;2+ # c" qualify, while "Value: |x", "Value:
    /// 'a'" and a line ending in its colon do not.
    /// </summary>
    private static bool StartsBlockScalar(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return false;

        string trimmed = line.TrimStart();
        int colon = trimmed.IndexOf(':');
        if (colon < 0 || colon == trimmed.Length - 1) return false;

        string scalarHeader = trimmed.Substring(colon + 1).Trim();
        if (string.IsNullOrEmpty(scalarHeader)) return false;

        char style = scalarHeader[0];
        if (style != '|' && style != '>') return false;

        for (int i = 1; i < scalarHeader.Length; i++)
        {
            char c = scalarHeader[i];
            if (c == ' ' || c == '\t' || c == '#') return true;
            if (c == '+' || c == '-') continue;
            if (!char.IsDigit(c)) return false;
        }

        return true;
    }

    private static int GetIndentation(string line)
    {
        int indentation = 0;
        // Only spaces are counted, so a tab-indented line measures 0. Headers and content are
        // measured the same way.
        while (indentation < line.Length && line[indentation] == ' ')
            indentation++;
        return indentation;
    }

    private static void RestoreEscapedDocumentMarkers(SerializedItem item, string docStartToken, string docEndToken)
    {
        // Walks shared fields, then each language's unversioned fields and the fields of each of
        // its versions, writing every restored value back in place.
        foreach (var sharedField in item.SharedFields)
        {
            sharedField.Value = RestoreEscapedDocumentMarkers(sharedField.Value, docStartToken, docEndToken);
        }

        foreach (var language in item.Languages)
        {
            foreach (var unversionedField in language.UnversionedFields)
            {
                unversionedField.Value = RestoreEscapedDocumentMarkers(unversionedField.Value, docStartToken, docEndToken);
            }

            foreach (var version in language.Versions)
            {
                foreach (var field in version.Fields)
                {
                    field.Value = RestoreEscapedDocumentMarkers(field.Value, docStartToken, docEndToken);
                }
            }
        }
    }

    private static string RestoreEscapedDocumentMarkers(string value, string docStartToken, string docEndToken)
    {
        // Null and empty values pass through unchanged. Tokens are replaced wherever they occur in
        // the value, not only on whole lines.
        if (string.IsNullOrEmpty(value)) return value;
        return value.Replace(docStartToken, "---").Replace(docEndToken, "...");
    }

    /// <summary>
    /// The refusal reason <see cref="ImportItem"/> gives when <paramref name="storeName"/> does not take
    /// YAML back, without writing anything: <c>null</c> when that store accepts an import or when the
    /// name resolves to no store.
    /// </summary>
    public static string ImportRefusalOf(string storeName)
    {
        // A name that resolves to no store id gives null, the same answer as a store that accepts
        // imports. The resolved backend is discarded here.
        return ImportRefusalOf(
            ContractExportReads.StoreIdNamed(storeName), out _);
    }

    /// <summary>
    /// Whether the store <paramref name="storeId"/> takes YAML back, plus the backend that took the
    /// decision — resolved once, so <see cref="ImportItem"/> never resolves again. <c>null</c> when the
    /// store accepts an import or when there is no store id.
    /// </summary>
    private static string ImportRefusalOf(string storeId, out ContentBackend backend)
    {
        // A null store id is not a refusal. Callers that must tell the two apart check the id
        // first, as ImportItem does.
        backend = null;
        if (storeId == null) return null;

        try
        {
            // A provider that cannot be resolved refuses like any other concrete refusal, not as an error.
            backend = ContractExportReads.Stores?.Resolve(storeId);
        }
        catch (Exception)
        {
            // collapsed deliberately: an unanswered provider mutates nothing and must refuse, not
            // fail the import.
            backend = null;
        }
        // A null backend, whether from an unresolved provider or a swallowed exception, falls into
        // this first refusal.
        if (backend?.Mutations == null)
        {
            return "The content store " + storeId + " publishes no mutation face, so it cannot take "
                + "items back from YAML; nothing was imported.";
        }

        if (!backend.Capabilities.Supports(ContentOperation.Import))
        {
            return "The content store " + storeId + " does not take items back "
                + "from YAML: its items are made by its own creation route, never from an export. "
                + "Nothing was imported.";
        }

        return null;
    }

    /// <summary>
    /// Import one serialized subtree into a writable content store's own writes, under the item
    /// <paramref name="id"/> the archive names.
    ///
    /// <para><paramref name="storeName"/> is the selected target store. When that store takes no YAML
    /// back, <see cref="ContentWriteUnavailableException"/> is thrown and nothing is written. When
    /// <paramref name="storeName"/> names no content store, nothing is imported and <c>null</c> is
    /// returned.</para>
    /// </summary>
    public Ixrovik.Content.ContentItemDescriptor ImportItem(SerializedItems items, Guid id, string storeName, bool replaceExisting)
    {
        // An unknown store or a missing item list returns null before any backend is resolved or
        // any name is changed.
        string storeId = ContractExportReads.StoreIdNamed(storeName);
        if (storeId == null || items?.Items == null)
        {
            return null;
        }

        // The backend resolved while deciding the refusal is the one used for every later call, so
        // the store is resolved only once per import.
        string importRefusal = ImportRefusalOf(storeId, out var backend);
        if (importRefusal != null)
        {
            throw new ContentWriteUnavailableException(importRefusal);
        }

        var mutations = backend.Mutations;
        // Every non-null item in the caller's set is renamed in place, not only the subtree being
        // imported. The normalize, propose, normalize order matches GetValidItemName, but the
        // proposal comes from the target backend.
        foreach (var item in items.Items.Where(item => item != null))
        {
            item.Name = ItemNameRestorePolicy.Normalize(mutations.ProposeName(ItemNameRestorePolicy.Normalize(item.Name)));
        }

        // `id` is the subtree root: the archive carries a self-contained subtree, and every imported
        // item is parented back to its own parent — only the subtree root's placement is the destination.
        var subtree = SubtreeOf(items, id);
        // An id that is absent from the archive imports nothing.
        if (subtree.Count == 0) return null;
        var root = subtree[0];

        // The check uses the archive's ParentId before the self-parent handling below. A root
        // parented to itself therefore passes only when the root itself already exists in the
        // store.
        if (!ContractExportReads.Exists(storeId, root.ParentId)) return null;

        // The default locale decides both which version number is chosen and which language the
        // result is read back in.
        string defaultLocale = ContractExportReads.DefaultLocaleOf(storeId);

        // Where the store already describes the archive root, the version to read back is taken from
        // that answer.
        var destination = ContractExportReads.Describe(storeId, root.Id);
        int writeVersion;

        if (destination != null)
        {
            // A described item with no version number gives 0.
            writeVersion = ContractExportReads
                .VersionNumberOf(destination)
                .GetValueOrDefault();
        }
        else if (ContractExportReads.Exists(storeId, root.Id))
        {
            // The item exists but is not described: take the target revision from its version inventory.
            var inventory = ContractExportReads.VersionNumbersOf(
                storeId,
                root.Id,
                defaultLocale);

            // The latest number in the inventory is used, or 0 when the inventory is null or
            // empty.
            writeVersion = inventory != null
                ? inventory.LastOrDefault()
                : 0;
        }
        else
        {
            // For an item the store does not know, this takes the smallest positive version number
            // among the root's languages that map to the default locale. For example, versions 3,
            // 1 and 0 under that locale give 1. No positive number gives 0.
            writeVersion = System.Linq.Enumerable.Min(System.Linq.Enumerable.DefaultIfEmpty(
                System.Linq.Enumerable.Where(
                    System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.SelectMany(
                            System.Linq.Enumerable.Where(
                                root.Languages,
                                language => language != null && string.Equals(
                                    ContractExportReads.LocaleOfLanguage(language.Language),
                                    defaultLocale,
                                    StringComparison.OrdinalIgnoreCase)),
                            language => language.Versions),
                        version => version.VersionNumber),
                    number => number > 0),
                0));
        }

        // A root parented to itself is placed under the parent the store currently reports for it.
        // With no such parent the import stops before anything is written.
        var rootParent = root.ParentId;
        if (rootParent == root.Id)
        {
            rootParent = destination?.Parent?.ItemId ?? Guid.Empty;
            if (rootParent == Guid.Empty)
            {
                throw new Ixrovik.Content.ContentWriteUnavailableException(
                    "'" + (root.Name ?? root.Id.ToString("D")) +
                    "' is parented to itself in the YAML and the content store " + storeId +
                    " does not say where it stands now; nothing was written.");
            }
        }

        // Only the root receives the resolved parent, and every other item keeps its archive
        // ParentId. ToList builds every export before the import runs, so a template with no type
        // fails the whole call with nothing written.
        var exports = subtree
            .Select(item => Exported(
                backend,
                storeId,
                item,
                ReferenceEquals(item, root) ? rootParent : item.ParentId))
            .ToList();

        // The asynchronous import is blocked on with no cancellation. ImportConfirmed returns a
        // receipt only on success and throws for every other outcome.
        var receipt = ImportConfirmed(
            mutations.ImportAsync(
                new ContentImport(exports, replaceExisting),
                CancellationToken.None)
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult(),
            storeId);

        // The root is read back at the default locale and the write version chosen above.
        var inserted = ContractExportReads.DescribeAt(
            storeId,
            root.Id,
            defaultLocale,
            writeVersion);

        if (inserted == null && receipt.Touched.Count > 0)
        {
            // The receipt carries the acting backend's own placement record of what the imported
            // root is — read only when the language-scoped, write-version read resolved nothing;
            // a backend that cannot browse names no placement, so the imported root is then
            // reported without one rather than invented.
            try
            {
                inserted = backend.Browse?.Describe(receipt.Touched[0]);
            }
            catch (Exception)
            {
                inserted = null;
            }
        }

        // The result is null-safe only as far as DescriptorOf handles a null read. The template
        // comes from the archive root, not from the store.
        return ContractExportReads.DescriptorOf(inserted, root.TemplateId);
    }

    private static List<SerializedItem> SubtreeOf(SerializedItems items, Guid id)
    {
        // The walk is breadth-first, level by level, with the root first. For example, root R, A
        // parented to R and B parented to A give [R, A, B]. The seen set stops cycles and
        // duplicate ids from being visited twice. When ids repeat, the first list entry with that
        // id is the one taken. Items that name themselves as parent are never their own children.
        // Levels 0 through ImportDepthLimit are collected, and any deeper descendants are dropped
        // without an error.
        var subtree = new List<SerializedItem>();
        var root = items.Items.FirstOrDefault(item => item != null && item.Id == id);
        if (root == null) return subtree;

        var seen = new HashSet<Guid> { root.Id };
        var pending = new List<SerializedItem> { root };
        for (int depth = 0; pending.Count > 0 && depth <= ImportDepthLimit; depth++)
        {
            subtree.AddRange(pending);
            var next = new List<SerializedItem>();
            foreach (var parent in pending)
            {
                foreach (var child in items.Items.Where(item => item != null && item.ParentId == parent.Id && item.Id != parent.Id))
                {
                    if (seen.Add(child.Id))
                        next.Add(items.Items.First(candidate => candidate != null && candidate.Id == child.Id));
                }
            }
            pending = next;
        }

        return subtree;
    }

    private static ContentExportItem Exported(
        ContentBackend backend,
        string storeId,
        SerializedItem item,
        Guid parentId)
    {
        // The provider's exact template-to-type map is the sole creation authority for a YAML item:
        // a store that does not describe a type does not fabricate one from the bare GUID.
        string typeKey = null;
        try
        {
            // A backend with no Types, or whose lookup throws, gives no type key, which leads to
            // the exception below.
            typeKey = backend.Types?.TypeKeyOf(storeId, item.TemplateId);
        }
        catch (Exception)
        {
            typeKey = null;
        }

        if (string.IsNullOrWhiteSpace(typeKey))
        {
            throw new Ixrovik.Content.ContentWriteUnavailableException(
                "'" + (item.Name ?? item.Id.ToString("D")) +
                "' (" + item.Id.ToString("D") + ") names the template " + item.TemplateId.ToString("D") +
                ", for which the content store " + storeId +
                " issues no type; nothing was written.");
        }

        var locales = new List<ContentExportLocale>();
        // Languages are grouped by locale without regard to case, keeping the order in which
        // locales first appear. Each locale maps version numbers to field values keyed by field
        // id.
        var byLocale = new Dictionary<string, Dictionary<int, Dictionary<Guid, string>>>(StringComparer.OrdinalIgnoreCase);
        var localeOrder = new List<string>();

        foreach (var language in item.Languages)
        {
            string locale = ContractExportReads.LocaleOfLanguage(language?.Language);
            // Null languages, and languages whose locale resolves to blank, are skipped.
            if (language == null || string.IsNullOrWhiteSpace(locale))
            {
                continue;
            }

            if (!byLocale.TryGetValue(locale, out var versions))
            {
                versions = new Dictionary<int, Dictionary<Guid, string>>();
                byLocale[locale] = versions;
                localeOrder.Add(locale);
            }

            // Versions are merged in ascending order. When two languages map to one locale, or a
            // field id repeats, the value seen last wins.
            foreach (var version in language.Versions.OrderBy(candidate => candidate.VersionNumber))
            {
                // A non-positive number falls back to the store's latest version for this item and
                // locale. For example, 0 with an inventory of [1, 2, 5] becomes 5. A version with
                // no fallback is dropped.
                int number = version.VersionNumber > 0
                    ? version.VersionNumber
                    : ContractExportReads.VersionNumbersOf(storeId, item.Id, locale)?.LastOrDefault() ?? 0;

                if (number <= 0)
                {
                    continue;
                }

                if (!versions.TryGetValue(number, out var values))
                {
                    values = new Dictionary<Guid, string>();
                    versions[number] = values;
                }

                foreach (var field in version.Fields)
                {
                    values[field.Id] = field.Value;
                }
            }
        }

        // Locales left with no usable version are omitted. Every export locale is given an empty
        // unversioned list.
        foreach (string locale in localeOrder.Where(locale => byLocale[locale].Count > 0))
        {
            // Versions go out in ascending number order. Each number is turned into the backend's
            // own version selector, and field names are left null because fields are addressed by
            // id.
            locales.Add(new ContentExportLocale(
                locale,
                Array.Empty<ContentExportField>(),
                byLocale[locale].OrderBy(entry => entry.Key).Select(entry =>
                    new ContentExportVersion(
                        backend.Editable.SelectorForPersistedVersion(entry.Key),
                        entry.Value.Select(field =>
                            new ContentExportField(field.Key, null, field.Value))
                            .ToList()))
                    .ToList()));
        }

        // An empty parent id produces no parent address. Shared fields are taken straight from the
        // archive item.
        return new ContentExportItem(
            new ContentItemAddress(storeId, item.Id),
            item.Name,
            typeKey,
            parentId == Guid.Empty
                ? null
                : new ContentItemAddress(storeId, parentId),
            item.SharedFields.Select(field =>
                    new ContentExportField(field.Id, null, field.Value))
                .ToList(),
            locales);
    }

    private static MutationReceipt ImportConfirmed(
        MutationOutcome outcome,
        string storeId)
    {
        // Only Succeeded returns a value. A validation rejection becomes ContentReadOnlyException,
        // and any other rejection becomes ContentWriteException. Partial and Uncertain outcomes
        // explain what happened and ask for inspection before retrying. A null outcome matches no
        // type pattern and reaches the default branch, which reports "no answer".
        switch (outcome)
        {
            case MutationOutcome.Succeeded succeeded:
                return succeeded.Receipt;
            case MutationOutcome.Rejected rejected:
                if (rejected.Kind == MutationOutcome.RejectionKind.Validation)
                {
                    throw new ContentReadOnlyException(rejected.Message);
                }

                throw new ContentWriteException(rejected.Message);
            case MutationOutcome.Partial partial:
                throw new ContentWriteException(
                    "The content store " + storeId + " imported part of the items (" +
                    string.Join("; ", partial.Completed.Select(step => step.Description)) +
                    ") and stopped: " +
                    string.Join("; ", partial.Remaining.Select(step => step.Description)) +
                    ". Inspect the result before retrying.");
            case MutationOutcome.Uncertain uncertain:
                throw new ContentWriteException(
                    "The content store " + storeId + " could not confirm the import (" +
                    uncertain.Probe + "). Inspect the result before retrying.");
            default:
                throw new ContentWriteException(
                    "The content store " + storeId + " could not confirm the import (" +
                    (outcome?.GetType().Name ?? "no answer") + "). Inspect the result before retrying.");
        }
    }

    /// <summary>
    /// An immutable read coordinate made of store id, item id, locale and version, where version 0
    /// means none was given.
    /// </summary>
    private readonly struct Node
    {
        private Node(string storeId, Guid itemId, string locale, int version)
        {
            StoreId = storeId;
            ItemId = itemId;
            Locale = locale;
            Version = version;
        }

        public string StoreId { get; }
        public Guid ItemId { get; }
        public string Locale { get; }
        public int Version { get; }

        /// <summary>
        /// The descriptor carries a store name, which is turned into a store id here.
        /// </summary>
        public static Node Of(ContentItemDescriptor item) => new Node(
            ContractExportReads.StoreIdNamed(item.StoreId), item.Id,
            item.LanguageName, item.Version);

        /// <summary>
        /// A child stub already holds a store id. A missing version number becomes 0, which later
        /// selects the latest version.
        /// </summary>
        public static Node Of(ContentStub row) => new Node(
            row.Reference.StoreId, row.Reference.ItemId,
            row.Reference.Locale, ContractExportReads.VersionNumberOf(row).GetValueOrDefault());
    }

    /// <summary>
    /// Holds no state between calls. The class exists to group the read and mapping helpers.
    /// </summary>
    private sealed class ContentSnapshot
    {
        /// <summary>
        /// Items are collected in depth-first pre-order, so the requested item comes first.
        /// </summary>
        public SerializedItems SerializeItem(
            Node component,
            bool singleVersion,
            IEnumerable<IItemExportFilter> exportFilters = null)
        {
            var items = new List<SerializedItem>();
            SerializeTree(component, singleVersion, items, exportFilters);
            return new SerializedItems() { Items = items };
        }

        /// <summary>
        /// Children are listed only when the item itself exported. A child rejected by the filters
        /// is skipped together with its whole subtree, because the recursion never reaches it. Each
        /// filter test uses the child's own coordinate and its Place.
        /// </summary>
        private void SerializeTree(Node component, bool singleVersion, List<SerializedItem> items, IEnumerable<IItemExportFilter> exportFilters = null)
        {
            var item = SerializeSingleItem(component, singleVersion);
            if (item != null)
            {
                items.Add(item);

                // Parenting is store-scoped, so children are enumerated through the content store itself.
                foreach (var child in ContractExportReads.ChildrenOf(component.StoreId, component.ItemId, component.Locale) ?? Array.Empty<ContentStub>())
                {
                    if (child == null)
                    {
                        continue;
                    }

                    var childNode = Node.Of(child);
                    if (exportFilters != null &&
                        ItemExportTraversal.ShouldSkipCoordinate(
                            new ExportItemCoordinate(
                                childNode.StoreId,
                                childNode.ItemId,
                                childNode.Locale,
                                childNode.Version,
                                child.Place),
                            exportFilters))
                    {
                        continue;
                    }

                    SerializeTree(childNode, singleVersion, items, exportFilters);
                }
            }
        }

        public SerializedItem SerializeSingleItem(Node component, bool singleVersion)
        {
            // A null export ends serialization for this coordinate.
            var export = ContractExportReads.ExportOf(
                component.StoreId, component.ItemId, component.Locale, out string answerRefusal);
            if (export == null)
            {
                // The store gave no export for this coordinate, so there is nothing to serialize.
                return null;
            }
            var item = new SerializedItem()
            {
                Id = export.Item.ItemId,
                Name = export.Name,

                // The type key resolves to this store's own native template id; an unconfirmed one
                // leaves the empty id and is reported below.
                TemplateId = ContractExportReads.NativeTypeIdOf(component.StoreId, export.TypeKey),

                // An absent parent is a root — the empty id.
                ParentId = export.Parent == null ? Guid.Empty : export.Parent.ItemId
            };

            // A type key the store does not confirm is surfaced in words, never the bare GUID standing in
            // for a template.
            if (item.TemplateId == Guid.Empty)
            {
                // An empty template id means NativeTypeIdOf gave no confirmed id for this store's
                // type key.
                item.Refused.Add(Words(export, "Template", null,
                    "the YAML names the type by a GUID-shaped id and this store does not confirm one for its type key '" + export.TypeKey + "'"));
            }

            // A value the store holds and the export could not carry is surfaced in words, never dropped.
            foreach (var gap in export.Refused)
            {
                item.Refused.Add(Words(export, gap.Field, gap.Locale, gap.Reason));
            }

            // Shared rows are built once. They are copied into SharedFields and into every version
            // below, and named-only fields go to Refused.
            var shared = Rows(export, export.SharedFields, null, item.Refused);
            foreach (var field in shared)
            {
                item.SharedFields.Add(Copy(field));
            }

            // Only the requested locale is read. A positive requested version selects the export
            // version with the same persisted number, and otherwise the last version is used. For
            // example, a request for version 0 over persisted versions 1 and 2 selects 2 and
            // records 2. A request for 3 with no match records 3 with no own fields. When the
            // locale is missing, nothing is selected, so locale.Locale is never read while locale
            // is null.
            if (singleVersion)
            {
                var locale = LocaleOf(export, component.Locale);
                var versions = locale?.Versions ?? Array.Empty<ContentExportVersion>();
                var selected = component.Version > 0
                    ? versions.FirstOrDefault(candidate => NumberOf(component.StoreId, candidate)
                        == component.Version)
                    : versions.LastOrDefault();
                var versionNumber = component.Version > 0 || selected == null
                    ? component.Version
                    : NumberOf(component.StoreId, selected);
                // The language is written as the requested locale string, unlike the full path,
                // which converts locales through LanguageOfLocale.
                item.Languages.Add(new YamlLanguage()
                {
                    Language = component.Locale,
                    Versions =
                    {
                        GetVersionYaml(export, versionNumber, shared,
                            locale == null ? null : Rows(export, locale.UnversionedFields, locale.Locale, item.Refused),
                            selected == null ? null : Rows(export, selected.Fields, locale.Locale, item.Refused))
                    }
                });
                return item;
            }

            // Declared store locales set the order. Without them, the non-invariant locales found
            // in the export are used, in export order.
            var locales = ContractExportReads.DeclaredLocalesOf(component.StoreId);
            var order = locales != null && locales.Count > 0
                ? new List<string>(locales)
                : export.Locales.Select(held => held.Locale)
                    .Where(held => !ContentLocales.IsInvariant(held)).ToList();
            // Any held, non-invariant locale outside that order cannot be written, so it becomes a
            // refusal for all of its values.
            foreach (var held in export.Locales)
            {
                if (!order.Contains(held.Locale, StringComparer.OrdinalIgnoreCase) &&
                    !ContentLocales.IsInvariant(held.Locale))
                {
                    item.Refused.Add(Words(export, "every value", held.Locale,
                        "the content store does not declare this locale, so the YAML has no language to write it under"));
                }
            }
            // One "(invariant)" entry goes last and is looked up like any other locale name.
            if (export.Locales.Any(held => ContentLocales.IsInvariant(held.Locale)))
            {
                order.Add("(invariant)");
            }

            // Every ordered locale produces a language entry, even one the export does not hold,
            // which is then left with no versions.
            foreach (string locale in order)
            {
                var yaml = new YamlLanguage()
                {
                    Language = ContractExportReads.LanguageOfLocale(locale)
                };
                item.Languages.Add(yaml);
                var source = LocaleOf(export, locale);
                if (source == null) continue;
                var unversioned = Rows(export, source.UnversionedFields, source.Locale, item.Refused);
                foreach (var version in source.Versions)
                {
                    // Every version repeats the shared and unversioned rows before its own fields.
                    yaml.Versions.Add(GetVersionYaml(export, NumberOf(component.StoreId, version), shared,
                        unversioned, Rows(export, version.Fields, source.Locale, item.Refused)));
                }
            }

            return item;
        }

        private static ContentExportLocale LocaleOf(ContentExportItem export, string locale)
        {
            // Null or empty asks for no locale. Otherwise the first export locale matching without
            // regard to case is returned.
            if (string.IsNullOrEmpty(locale)) return null;
            return export.Locales.FirstOrDefault(candidate =>
                string.Equals(candidate.Locale, locale, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A version the store cannot map to a persisted number counts as 0.
        /// </summary>
        private static int NumberOf(string storeId, ContentExportVersion version) =>
            ContractExportReads.PersistedVersionOf(storeId, version.Version).GetValueOrDefault();

        /// <summary>
        /// Only fields with an id become rows. Each named-only field adds a sentence to the
        /// caller's refused list, so that list grows as a side effect.
        /// </summary>
        private static List<YamlFieldValue> Rows(
            ContentExportItem export,
            IEnumerable<ContentExportField> fields,
            string locale,
            List<string> refused)
        {
            var rows = new List<YamlFieldValue>();
            foreach (var field in fields)
            {
                if (field.FieldId is Guid id)
                {
                    rows.Add(new YamlFieldValue { Id = id, Value = field.Value });
                }
                else
                {
                    refused.Add(Words(export, field.Name, locale,
                        "the YAML identifies a value by its field id and this store holds this one by name only"));
                }
            }

            return rows;
        }

        /// <summary>
        /// A fresh copy keeps one shared row from being the same object in several versions' field
        /// lists.
        /// </summary>
        private static YamlFieldValue Copy(YamlFieldValue field) => new YamlFieldValue
        {
            Id = field.Id,
            Value = field.Value
        };

        /// <summary>
        /// Fields are added as shared, then unversioned, then the version's own, with null sets
        /// skipped. Repeated ids are kept, not merged.
        /// </summary>
        private static YamlVersion GetVersionYaml(
            ContentExportItem export,
            int versionNumber,
            IEnumerable<YamlFieldValue> shared,
            IEnumerable<YamlFieldValue> unversioned,
            IEnumerable<YamlFieldValue> own)
        {
            var version = new YamlVersion { VersionNumber = versionNumber };
            foreach (var collection in new[] { shared, unversioned, own })
            {
                foreach (var field in collection ?? Enumerable.Empty<YamlFieldValue>())
                {
                    version.Fields.Add(Copy(field));
                }
            }

            return version;
        }

        /// <summary>
        /// For example, an item "Home" with field "Title" and locale "en" gives "Home (&lt;item
        /// id&gt;): Title [en]: &lt;reason&gt;". A null field prints as "a value", and an empty
        /// locale adds no brackets.
        /// </summary>
        private static string Words(ContentExportItem export, string field, string locale, string reason) =>
            export.Name + " (" + export.Item.ItemId.ToString("D") + "): " + (field ?? "a value") +
            (string.IsNullOrEmpty(locale) ? string.Empty : " [" + locale + "]") + ": " + reason;
    }

    /// <summary>
    /// Adds the item name and an in-memory list of refusals to the YAML item shape.
    /// </summary>
    public class SerializedItem : YamlItem
    {
        public string Name { get; set; }

        // Reasoned gaps between the store's held value and the archive — a named-only field the YAML
        // cannot name by identifier, an unconfirmed type key, a locale the store does not declare.
        [JsonIgnore]
        public List<string> Refused { get; } = new List<string>();
    }
    public class SerializedItems
    {
        public List<SerializedItem> Items { get; set; }
    }

    /// <summary>
    /// Items holds only the successfully parsed documents with a non-empty id, while DocumentCount
    /// counts every document the split produced.
    /// </summary>
    public class ParsedYamlItems
    {
        public int DocumentCount { get; set; }
        public SerializedItems Items { get; set; }
    }
}
