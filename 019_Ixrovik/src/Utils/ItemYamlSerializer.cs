/*
 * Turns Sitecore items into SerializedItem records and turns records back into items. Serializing
 * walks an item and its kept descendants depth-first and captures shared fields plus, per
 * language, every version with all of its fields; SerializeItems emits the result as JSON. Parsing
 * splits multi-document YAML at marker lines and swaps markers inside block scalars for random
 * tokens before Sitecore's YamlReader reads each document; the tokens are swapped back in the
 * field values afterwards. Restoring creates or relocates each item, writes its fields, adds
 * missing versions, then recurses into the records that name it as parent. A recursion-path set, a
 * processed set and a depth cap are shared across one top-level call to stop cycles and repeated
 * records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Fields;
using Sitecore.Data.Serialization.Yaml;
using Sitecore.Globalization;
using Ixrovik.Export;
using Newtonsoft.Json;
using Ixrovik.Utils.Yaml;
using Version = Sitecore.Data.Version;

namespace Ixrovik.Utils
{
    public class ItemYamlSerializer
    {
        /// <summary>
        /// Adds the item name to the YAML record; restore uses it to create or rename items, and
        /// parsing derives it from the path when the YAML gives none.
        /// </summary>
        public class SerializedItem : YamlItem
        {
            public string Name { get; set; }
        }

        public class SerializedItems
        {
            public List<SerializedItem> Items { get; set; }
        }

        /// <summary>
        /// DocumentCount is the number of segments the split produced, including blank ones, failed
        /// ones and ones without an Id, so it can exceed the number of Items.
        /// </summary>
        public class ParsedYamlItems
        {
            public int DocumentCount { get; set; }
            public SerializedItems Items { get; set; }
        }

        /// <summary>
        /// Without filters every descendant is included.
        /// </summary>
        public SerializedItems SerializeItem(Item component, bool singleVersion)
        {
            return SerializeItem(component, singleVersion, null);
        }

        public SerializedItems SerializeItem(Item component, bool singleVersion, IEnumerable<IItemExportFilter> exportFilters = null)
        {
            var items = new List<SerializedItem>();
            // The list is filled in pre-order, so every parent record comes before its children's
            // records.
            SerializeTree(component, singleVersion, items, exportFilters);
            return new SerializedItems { Items = items };
        }

        /// <summary>
        /// The given item is always added; filters are only asked about children, and a skipped
        /// child drops its whole subtree.
        /// </summary>
        private void SerializeTree(Item component, bool singleVersion, List<SerializedItem> items, IEnumerable<IItemExportFilter> exportFilters = null)
        {
            var parentSerializedItem = SerializeSingleItem(component, singleVersion);
            items.Add(parentSerializedItem);

            foreach (Item child in component.Children)
            {
                // Check if any filter wants to skip this item
                var shouldSkip = false;
                // Any single filter returning true skips the child, and the remaining filters are
                // not asked.
                if (exportFilters != null)
                {
                    foreach (var filter in exportFilters)
                    {
                        if (filter.ShouldSkipItem(child))
                        {
                            shouldSkip = true;
                            break; // One filter returning true is sufficient
                        }
                    }
                }

                if (!shouldSkip)
                {
                    SerializeTree(child, singleVersion, items, exportFilters);
                }
            }
        }

        public SerializedItem SerializeSingleItem(Item component, bool singleVersion)
        {
            var item = new SerializedItem
            {
                Id = component.ID.Guid,
                Name = component.Name,
                TemplateId = component.TemplateID.Guid,
                ParentId = component.Parent.ID.Guid
            };

            // Only fields flagged Shared go here; GetVersionYaml writes every field again into
            // each version record.
            foreach (var sharedField in component.Fields.Where((Field f) => f.Shared))
                item.SharedFields.Add(new YamlFieldValue
                {
                    Id = sharedField.ID.Guid,
                    Value = sharedField.Value
                });

            // singleVersion captures just the language and version of the Item instance passed in,
            // as one version record.
            if (singleVersion)
            {
                item.Languages.Add(new YamlLanguage
                {
                    Language = component.Language.Name,
                    Versions =
                    {
                        GetVersionYaml(component)
                    }
                });
            }
            else
            {
                // Each language is fetched again through the database so that its own version list
                // is read; nothing is added to UnversionedFields here.
                foreach (Language language in component.Languages)
                {
                    Item itemInLang = component.Database.GetItem(component.ID, language);
                    var yamlLanguage = new YamlLanguage
                    {
                        Language = language.Name
                    };
                    item.Languages.Add(yamlLanguage);

                    foreach (Item version in itemInLang.Versions.GetVersions())
                    {
                        yamlLanguage.Versions.Add(GetVersionYaml(version));
                    }
                }
            }

            return item;
        }

        /// <summary>
        ///     Parses YAML text which may contain one or more Sitecore item documents.
        ///     Standalone <c>---</c> lines define document boundaries; document markers inside
        ///     block scalars are preserved as content. Each document is parsed independently so
        ///     malformed serialized siblings do not consume valid documents that follow.
        /// </summary>
        public ParsedYamlItems ParseYamlItems(string yaml, Action<int, Exception> onDocumentError = null)
        {
            // Documents are split first so a parse failure in one document cannot affect the
            // others.
            var yamlDocuments = SplitYamlDocuments(yaml);
            var items = new SerializedItems { Items = new List<SerializedItem>() };

            for (var documentIndex = 0; documentIndex < yamlDocuments.Count; documentIndex++)
            {
                var yamlDocument = yamlDocuments[documentIndex];
                // Blank segments are skipped but still count toward DocumentCount and toward the
                // 1-based index passed to the callback.
                if (string.IsNullOrWhiteSpace(yamlDocument))
                    continue;

                try
                {
                    var item = ParseYamlDocument(yamlDocument);
                    // A document that parses but yields an empty Id is dropped without calling the
                    // callback.
                    if (item.Id != Guid.Empty)
                        items.Items.Add(item);
                }
                catch (Exception ex)
                {
                    // Reports the 1-based document position; with no callback the exception is
                    // swallowed and parsing moves on.
                    onDocumentError?.Invoke(documentIndex + 1, ex);
                }
            }

            return new ParsedYamlItems
            {
                DocumentCount = yamlDocuments.Count,
                Items = items
            };
        }

        /// <summary>
        ///     Splits YAML text at standalone document markers while preserving line order.
        /// </summary>
        private static List<string> SplitYamlDocuments(string yaml)
        {
            // Marker lines are dropped rather than kept, and lines are rejoined with
            // Environment.NewLine. Example: "a: 1\n---\nb: 2" yields ["a: 1", "b: 2"].
            var yamlDocuments = new List<string>();
            if (string.IsNullOrWhiteSpace(yaml))
                return yamlDocuments;

            var currentDocument = new StringBuilder();
            using (var reader = new StringReader(yaml))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Only unindented markers match here, since an indented line does not start
                    // with the marker.
                    if (IsDocumentBoundary(line))
                    {
                        // Consecutive markers yield no empty document because an empty buffer is
                        // not added.
                        AddDocumentIfPresent(yamlDocuments, currentDocument);
                        continue;
                    }

                    if (currentDocument.Length > 0)
                        currentDocument.AppendLine();

                    currentDocument.Append(line);
                }
            }

            // Flushes the text after the last marker, or the whole input when there is no marker.
            AddDocumentIfPresent(yamlDocuments, currentDocument);
            return yamlDocuments;
        }

        private static void AddDocumentIfPresent(List<string> yamlDocuments, StringBuilder currentDocument)
        {
            if (currentDocument.Length == 0)
                return;

            yamlDocuments.Add(currentDocument.ToString());
            currentDocument.Clear();
        }

        private static bool IsDocumentBoundary(string line)
        {
            if (string.IsNullOrEmpty(line))
                return false;

            // A byte-order mark at the start of the first line is ignored so a leading "---" still
            // counts.
            if (line[0] == '\uFEFF')
                line = line.Substring(1);

            return IsDocumentMarker(line, "---") || IsDocumentMarker(line, "...");
        }

        /// <summary>
        /// A marker counts alone or followed by a space, tab or '#'; "---" and "--- # x" match,
        /// "----" and "---a" do not.
        /// </summary>
        private static bool IsDocumentMarker(string line, string marker)
        {
            if (!line.StartsWith(marker, StringComparison.Ordinal))
                return false;

            if (line.Length == marker.Length)
                return true;

            var next = line[marker.Length];
            return next == ' ' || next == '\t' || next == '#';
        }

        /// <summary>
        ///     Replaces standalone <c>---</c> and <c>...</c> lines inside indented block-scalar
        ///     content with the given tokens, so they are not read as document markers.
        /// </summary>
        private static string EscapeDocumentMarkersInBlockScalars(string yamlDocument, string docStartToken, string docEndToken)
        {
            // Line-by-line state machine: it enters block mode after a header such as "Value: |"
            // and leaves it when a non-blank line is indented no deeper than that header.
            var escaped = new StringBuilder();
            var isInsideBlockScalar = false;
            var scalarIndentation = -1;

            using (var reader = new StringReader(yamlDocument))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    while (true)
                    {
                        if (isInsideBlockScalar)
                        {
                            if (!string.IsNullOrWhiteSpace(line))
                            {
                                var indentation = GetIndentation(line);
                                // The block ends here, and continue re-runs this same line through
                                // the non-block branch, so it can itself open a new block scalar.
                                if (indentation <= scalarIndentation)
                                {
                                    isInsideBlockScalar = false;
                                    scalarIndentation = -1;
                                    continue;
                                }

                                // Only a line whose text after the indent is exactly "---" or
                                // "..." is replaced, and its indent is kept. Example: under a
                                // header indented 2, "    ---" becomes four spaces plus the start
                                // token.
                                var trimmed = line.Substring(indentation);
                                if (string.Equals(trimmed, "---", StringComparison.Ordinal))
                                    line = new string(' ', indentation) + docStartToken;
                                else if (string.Equals(trimmed, "...", StringComparison.Ordinal))
                                    line = new string(' ', indentation) + docEndToken;
                            }

                            // Blank lines inside a block are copied unchanged and do not end the
                            // block.
                            AppendYamlLine(escaped, line);
                            break;
                        }

                        AppendYamlLine(escaped, line);
                        if (StartsBlockScalar(line))
                        {
                            isInsideBlockScalar = true;
                            scalarIndentation = GetIndentation(line);
                        }

                        break;
                    }
                }
            }

            return escaped.ToString();
        }

        private static void AppendYamlLine(StringBuilder builder, string line)
        {
            if (builder.Length > 0)
                builder.AppendLine();

            builder.Append(line);
        }

        private static bool StartsBlockScalar(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return false;

            // Takes the text after the first colon; a colon at the very end means the key has no
            // inline value.
            var trimmedStart = line.TrimStart();
            var separatorIndex = trimmedStart.IndexOf(':');
            if (separatorIndex < 0 || separatorIndex == trimmedStart.Length - 1)
                return false;

            var value = trimmedStart.Substring(separatorIndex + 1).Trim();
            if (string.IsNullOrEmpty(value))
                return false;

            // The value must begin with '|' or '>', optionally followed by '+', '-' or digits, and
            // may then end or continue after a space, tab or '#'. "|-", "|2+" and "> # c" qualify;
            // "|x" does not.
            var indicator = value[0];
            if (indicator != '|' && indicator != '>')
                return false;

            for (var index = 1; index < value.Length; index++)
            {
                var character = value[index];
                if (character == ' ' || character == '\t' || character == '#')
                    return true;

                if (character != '+' && character != '-' && !char.IsDigit(character))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Counts leading spaces only, so a tab-indented line has indentation 0.
        /// </summary>
        private static int GetIndentation(string line)
        {
            var indentation = 0;
            while (indentation < line.Length && line[indentation] == ' ')
                indentation++;

            return indentation;
        }

        /// <summary>
        /// Swaps the tokens back in every shared, unversioned and versioned field value so they
        /// hold the original marker text.
        /// </summary>
        private static void RestoreEscapedDocumentMarkers(SerializedItem item, string docStartToken, string docEndToken)
        {
            foreach (var field in item.SharedFields)
                field.Value = RestoreEscapedDocumentMarkers(field.Value, docStartToken, docEndToken);

            foreach (var language in item.Languages)
            {
                foreach (var field in language.UnversionedFields)
                    field.Value = RestoreEscapedDocumentMarkers(field.Value, docStartToken, docEndToken);

                foreach (var version in language.Versions)
                foreach (var field in version.Fields)
                    field.Value = RestoreEscapedDocumentMarkers(field.Value, docStartToken, docEndToken);
            }
        }

        private static string RestoreEscapedDocumentMarkers(string value, string docStartToken, string docEndToken)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            return value.Replace(docStartToken, "---").Replace(docEndToken, "...");
        }

        /// <summary>
        ///     Parses YAML text containing exactly one Sitecore item document using Sitecore's
        ///     YamlReader. When no name was read, the last segment of the item path is used.
        /// </summary>
        private static SerializedItem ParseYamlDocument(string yamlDocument)
        {
            var item = new SerializedItem();

            // Escape document markers inside block scalars while parsing.
            var docStartToken = "__IXROVIK_DOC_START_" + Guid.NewGuid().ToString("N") + "__";
            var docEndToken = "__IXROVIK_DOC_END_" + Guid.NewGuid().ToString("N") + "__";
            var escapedYaml = EscapeDocumentMarkersInBlockScalars(yamlDocument, docStartToken, docEndToken);

            // Prefix the document with a leading '---' marker for the reader.
            var prefix = "---" + Environment.NewLine;
            // The split removed every marker line, so one marker is put back at the start of the
            // text given to YamlReader.
            var yamlForReader = prefix + escapedYaml;

            using (var sr = new StringReader(yamlForReader))
            {
                var reader = new YamlReader(sr);
                item.ReadYaml(reader);
            }

            RestoreEscapedDocumentMarkers(item, docStartToken, docEndToken);

            // Derive the item name from the path when no name was read.
            if (string.IsNullOrEmpty(item.Name) && !string.IsNullOrEmpty(item.Path))
            {
                // Empty segments are discarded, so "/sitecore/content/Home/" yields "Home"; a path
                // of only slashes leaves Name null.
                var segments = item.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                item.Name = segments.Length > 0 ? segments[segments.Length - 1] : null;
            }

            return item;
        }

        private Yaml.YamlVersion GetVersionYaml(Item item)
        {
            // Every field in item.Fields goes into the version record, so shared fields also
            // appear in SharedFields.
            var yamlVersion = new Yaml.YamlVersion
            {
                VersionNumber = item.Version.Number
            };

            foreach (Field field in item.Fields)
            {
                yamlVersion.Fields.Add(new YamlFieldValue
                {
                    Id = field.ID.Guid,
                    Value = field.Value
                });
            }

            return yamlVersion;
        }

        public Item RestoreItem(SerializedItems deletedItems, Guid itemToRestoreId, Database database)
        {
            // Each public call starts with empty recursion-path and processed sets at depth 0.
            return RestoreItem(deletedItems, itemToRestoreId, database, null);
        }

        public Item RestoreItem(SerializedItems deletedItems, Guid itemToRestoreId, Database database, Action<string> onItemRestored)
        {
            return RestoreItem(
                deletedItems,
                itemToRestoreId,
                database,
                onItemRestored,
                new HashSet<Guid>(),
                new HashSet<Guid>(),
                0
            );
        }

        private Item RestoreItem(
            SerializedItems deletedItems,
            Guid itemToRestoreId,
            Database database,
            Action<string> onItemRestored,
            HashSet<Guid> recursionPath,
            HashSet<Guid> processedItems,
            int depth
        )
        {
            // The three guards below return the current database item unchanged: nesting deeper
            // than 256, an Id already on the current recursion path, or an Id already fully
            // restored.
            if (depth > 256)
            {
                return database.GetItem(new ID(itemToRestoreId));
            }

            if (!recursionPath.Add(itemToRestoreId))
            {
                return database.GetItem(new ID(itemToRestoreId));
            }

            if (processedItems.Contains(itemToRestoreId))
            {
                return database.GetItem(new ID(itemToRestoreId));
            }

            try
            {
            // The first record with a matching Id is used; later records with the same Id are
            // ignored.
            var itemToRestore = deletedItems.Items.FirstOrDefault((SerializedItem x) => x.Id == itemToRestoreId);
            if (itemToRestore == null)
                return null;

            // The parent must already exist in the database; otherwise this record and the records
            // beneath it are not restored by this call.
            var newParent = database.GetItem(ID.Parse(itemToRestore.ParentId));
            if (newParent == null)
                return null;

            var existingById = database.GetItem(new ID(itemToRestore.Id));
            Item newItem = null;

            if (existingById != null)
            {
                newItem = existingById;

                try
                {
                    // A move is attempted only when the target is not the item itself, is not one
                    // of its descendants, and is not already its parent.
                    bool alreadyAtTargetParent = newItem.ID == newParent.ID;
                    bool wouldCreateCycle = !alreadyAtTargetParent && WouldCreateCycle(newItem, newParent, database);

                    if (!alreadyAtTargetParent && !wouldCreateCycle && newItem.ParentID != newParent.ID)
                    {
                        newItem.MoveTo(newParent);
                    }
                }
                catch
                {
                }

                try
                {
                    if (!string.Equals(newItem.Name, itemToRestore.Name, StringComparison.Ordinal))
                    {
                        newItem.Name = itemToRestore.Name;
                    }
                }
                catch
                {
                }
            }
            else
            {
                // A missing item is recreated under the parent with its recorded template and
                // original Id.
                newItem = newParent.Add(itemToRestore.Name, new TemplateID(new ID(itemToRestore.TemplateId)), new ID(itemToRestore.Id));
            }

            // Fires for both created and reused items, before any field values are written.
            onItemRestored?.Invoke(itemToRestore.Name);

            using (new SmartEditContext(newItem, false, true, false))
            {
                foreach (var fieldValue in itemToRestore.SharedFields)
                {
                    newItem[ID.Parse(fieldValue.Id)] = fieldValue.Value;
                }
            }

            foreach (var language in itemToRestore.Languages)
            {
                var lang = Language.Parse(language.Language);

                // Versions are handled in ascending number so that lower versions are added before
                // higher ones.
                foreach (var version in language.Versions.OrderBy(x => x.VersionNumber))
                {
                    var sitecoreVersion = Version.Parse(version.VersionNumber);
                    var itemVersionToUpdate = database.GetItem(newItem.ID, lang, sitecoreVersion);
                    if (itemVersionToUpdate == null)
                    {
                        // Add versions until the requested version exists
                        var sitecoreItemToAddVersionTo = database.GetItem(newItem.ID, lang);
                        int safety = 0;
                        // Adds up to 100 versions until the requested number exists. Example: "de"
                        // has version 1 and the record holds 3, so two AddVersion calls make it
                        // available.
                        while (itemVersionToUpdate == null && sitecoreItemToAddVersionTo != null && safety++ < 100)
                        {
                            sitecoreItemToAddVersionTo = sitecoreItemToAddVersionTo.Versions.AddVersion();
                            itemVersionToUpdate = database.GetItem(newItem.ID, lang, sitecoreVersion);
                        }
                    }

                    // A version that still cannot be reached is skipped, and the remaining
                    // versions are still written.
                    if (itemVersionToUpdate == null)
                    {
                        continue;
                    }

                    using (new SmartEditContext(itemVersionToUpdate, false, false, false))
                    {
                        foreach (var fieldValue in version.Fields)
                        {
                            itemVersionToUpdate[ID.Parse(fieldValue.Id)] = fieldValue.Value;
                        }
                    }
                }
            }

            // Children are found by ParentId, not by list order; a record that names itself as
            // parent is skipped.
            var childrenToRestore = deletedItems.Items.Where((SerializedItem x) => x.ParentId == itemToRestoreId).ToList();
            foreach (var child in childrenToRestore)
            {
                if (child.Id == itemToRestoreId)
                    continue;

                RestoreItem(deletedItems, child.Id, database, onItemRestored, recursionPath, processedItems, depth + 1);
            }

            // Marked only after its children are done, so a later request for the same Id returns
            // the existing item.
            processedItems.Add(itemToRestoreId);

            return newItem;
            }
            finally
            {
                recursionPath.Remove(itemToRestoreId);
            }
        }

        private static bool WouldCreateCycle(Item movingItem, Item targetParent, Database database)
        {
            var visited = new HashSet<ID>();
            Item current = targetParent;
            int guard = 0;

            // Walks upward from the target parent; reaching the moving item means the target is
            // that item or one of its descendants. A repeated ancestor also returns true, and the
            // walk gives up after 1000 steps, returning false.
            while (current != null && guard++ < 1000)
            {
                if (current.ID == movingItem.ID)
                    return true;

                if (!visited.Add(current.ID))
                    return true;

                current = ID.IsNullOrEmpty(current.ParentID) ? null : database.GetItem(current.ParentID);
            }

            return false;
        }

        public string SerializeItems(List<Item> items, bool includeChildren, IEnumerable<IItemExportFilter> exportFilters = null)
        {
            var serializedItems = new List<SerializedItem>();

            foreach (var item in items)
            {
                if (includeChildren)
                {
                    // With children, filters apply and every language and version is captured;
                    // without children the filters are not used. Overlapping input items produce
                    // repeated records.
                    var result = SerializeItem(item, false, exportFilters);
                    serializedItems.AddRange(result.Items);
                }
                else
                {
                    serializedItems.Add(SerializeSingleItem(item, false));
                }
            }

            var itemsWrapper = new SerializedItems { Items = serializedItems };
            return JsonConvert.SerializeObject(itemsWrapper);
        }

        /// <summary>
        ///     Deserializes items from JSON and restores them into the master database.
        /// </summary>
        public List<Item> DeserializeItems(string json)
        {
            return DeserializeItems(json, null);
        }

        /// <summary>
        ///     Deserializes items from JSON and restores them into the master database,
        ///     invoking the callback with the name of each restored item.
        /// </summary>
        public List<Item> DeserializeItems(string json, Action<string> onItemRestored)
        {
            // Empty JSON, a null list or an empty list each return an empty list without touching
            // any database.
            if (string.IsNullOrEmpty(json))
                return new List<Item>();

            var itemsWrapper = JsonConvert.DeserializeObject<SerializedItems>(json);
            if (itemsWrapper?.Items == null || itemsWrapper.Items.Count == 0)
                return new List<Item>();

            // Items are always restored into the master database.
            var database = Database.GetDatabase("master");
            var restoredItems = new List<Item>();
            var itemIds = new HashSet<Guid>(itemsWrapper.Items.Select(x => x.Id));

            // Find root items (items whose parent is not in the list)
            var rootItems = itemsWrapper.Items
                .Where(x => !itemIds.Contains(x.ParentId))
                .ToList();

            foreach (var rootItem in rootItems)
            {
                var restoredItem = RestoreItem(itemsWrapper, rootItem.Id, database, onItemRestored);
                // Only the root items are returned; descendants are restored but not listed, and
                // roots whose parent is missing are left out.
                if (restoredItem != null)
                    restoredItems.Add(restoredItem);
            }

            return restoredItems;
        }
    }
}
