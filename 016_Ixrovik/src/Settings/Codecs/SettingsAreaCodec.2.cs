/*
 * Merges shipped default settings documents with stored customer documents for one settings area,
 * and decides what an import should store and which stored documents can be pruned. Input lists
 * are first wrapped by KeyedSettingsDocument.Create using the area and the optional identity
 * property. Merge then picks a strategy from Kind, while JSON comparisons go through a canonical
 * hash. For sparse singleton areas, stored data is a patch of properties laid over the single
 * shipped object. Malformed JSON is rethrown as SettingsStoreUnavailableException; the instance
 * keeps only constructor-set values between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text;
using System.Text.Json;
using Ixrovik.Settings.Sql;

namespace Ixrovik.Settings.Codecs
{
    /// <summary>
    /// One codec per settings area; Kind selects the merge, import and prune rules used by most
    /// public methods.
    /// </summary>
    internal sealed class SettingsAreaCodec : ISettingsAreaCodec
    {
        /// <summary>
        /// JSON property whose value identifies a document; when null or whitespace, Identity falls
        /// back to the document Id as a "D"-formatted GUID string.
        /// </summary>
        private readonly string _identityProperty;
        /// <summary>
        /// Read only by MergeUnion: when true, stored documents lead in area order and shipped
        /// documents with unseen identities follow.
        /// </summary>
        private readonly bool _customerFirst;

        public SettingsAreaCodec(
            string key,
            string area,
            SettingsAreaCodecKind kind,
            string identityProperty = null,
            bool customerFirst = false)
        {
            Key = key;
            Area = area;
            Kind = kind;
            _identityProperty = identityProperty;
            _customerFirst = customerFirst;
        }

        public string Key { get; }
        public string Area { get; }
        public SettingsAreaCodecKind Kind { get; }

        /// <summary>
        /// Keys shipped documents once so they can be reused by the Effective overload below; the
        /// result records Key so that overload can reject a set prepared by a different codec.
        /// </summary>
        public PreparedSettingsDocuments Prepare(IReadOnlyList<SettingsDocument> documents)
        {
            return new PreparedSettingsDocuments(Key, ExtractKeys(documents));
        }

        public IReadOnlyList<SettingsDocument> Effective(
            IReadOnlyList<SettingsDocument> shipped,
            IReadOnlyList<SettingsDocument> stored)
        {
            // Both sides are keyed here, so null lists become empty and malformed JSON fails
            // before any merge strategy runs.
            return Merge(ExtractKeys(shipped), ExtractKeys(stored));
        }

        public IReadOnlyList<SettingsDocument> Effective(
            PreparedSettingsDocuments shipped,
            IReadOnlyList<SettingsDocument> stored)
        {
            if (shipped == null)
            {
                throw new ArgumentNullException(nameof(shipped));
            }

            // The key match ignores case, so a set prepared under "Theme" is accepted by a codec
            // keyed "theme".
            if (!string.Equals(shipped.CodecKey, Key, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Shipped documents prepared for settings area '{shipped.CodecKey}' " +
                    $"cannot be merged by codec '{Key}'.");
            }

            return Merge(shipped.Documents, ExtractKeys(stored));
        }

        /// <summary>
        /// Dispatches on Kind; every branch builds a new list from Clone calls rather than
        /// returning an input list.
        /// </summary>
        private IReadOnlyList<SettingsDocument> Merge(
            IReadOnlyList<KeyedSettingsDocument> shipped,
            IReadOnlyList<KeyedSettingsDocument> stored)
        {
            try
            {
                switch (Kind)
                {
                    case SettingsAreaCodecKind.DefaultsOnly:
                        return shipped.Select(document => document.Clone()).ToList();

                    case SettingsAreaCodecKind.CustomerOnly:
                        return stored.Select(document => document.Clone()).ToList();

                    case SettingsAreaCodecKind.AllOrNothing:
                        // The stored set replaces the shipped set wholesale whenever it has at
                        // least one document: 3 shipped and 1 stored yield just that 1 stored
                        // document, in area order.
                        return Clone(SettingsAreaOrdering.Order(Area, stored.Count > 0 ? stored : shipped));

                    case SettingsAreaCodecKind.SparseSingleton:
                        return MergeSparseSingleton(shipped, stored);

                    case SettingsAreaCodecKind.UnionById:
                        return MergeUnion(shipped, stored);

                    default:
                        // Reached only for Kind values outside the declared enumeration members.
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (JsonException error)
            {
                // JSON errors raised while merging, such as in OverlayObjects, are reported with
                // the area name like extraction errors.
                throw new SettingsStoreUnavailableException(
                    "Settings area '" + Area + "' contains malformed JSON: " + error.Message,
                    error);
            }
        }

        private IReadOnlyList<KeyedSettingsDocument> ExtractKeys(IReadOnlyList<SettingsDocument> documents)
        {
            try
            {
                // A null list is treated as empty, so Effective and Prepare accept null.
                return (documents ?? Array.Empty<SettingsDocument>())
                    .Select(document => KeyedSettingsDocument.Create(document, Area, _identityProperty))
                    .ToList();
            }
            catch (JsonException error)
            {
                throw new SettingsStoreUnavailableException(
                    "Settings area '" + Area + "' contains malformed JSON: " + error.Message,
                    error);
            }
        }

        /// <summary>
        /// Compares an imported document with its shipped counterpart, matched by Identity ignoring
        /// case, with the first match winning, and reports whether anything must be stored.
        /// </summary>
        public SettingsImportClassification ClassifyForImport(
            IReadOnlyList<SettingsDocument> shipped,
            SettingsDocument itemValue)
        {
            if (itemValue == null)
            {
                throw new ArgumentNullException(nameof(itemValue));
            }

            // DefaultsOnly areas never keep customer data, so the import is reported as Pristine
            // without looking at shipped documents.
            if (Kind == SettingsAreaCodecKind.DefaultsOnly)
            {
                return new SettingsImportClassification
                {
                    Disposition = SettingsImportDisposition.Pristine
                };
            }

            var itemIdentity = Identity(itemValue);
            var pristine = (shipped ?? Array.Empty<SettingsDocument>())
                .FirstOrDefault(document => string.Equals(
                    Identity(document),
                    itemIdentity,
                    StringComparison.OrdinalIgnoreCase));

            // No shipped document shares the identity, so the whole item is stored as a copy.
            if (pristine == null)
            {
                return new SettingsImportClassification
                {
                    Disposition = SettingsImportDisposition.Store,
                    Document = Clone(itemValue)
                };
            }

            // Equality goes through canonical JSON hashes rather than raw text comparison.
            if (JsonEquivalent(pristine.Json, itemValue.Json))
            {
                return new SettingsImportClassification
                {
                    Disposition = SettingsImportDisposition.ValueIdentical
                };
            }

            // Sparse areas store only properties that are new or differ from shipped: shipped
            // {"a":1,"b":2} with item {"a":1,"b":3,"c":4} stores {"b":3,"c":4}, while item {"a":1}
            // leaves an empty delta and counts as ValueIdentical.
            if (Kind == SettingsAreaCodecKind.SparseSingleton)
            {
                using (var pristineDocument = JsonDocument.Parse(pristine.Json))
                using (var itemDocument = JsonDocument.Parse(itemValue.Json))
                {
                    // Values are cloned because JsonElement instances become unusable once their
                    // JsonDocument is disposed; names match ignoring case, and a repeated name in
                    // the shipped object makes ToDictionary throw.
                    var shippedProperties = pristineDocument.RootElement.EnumerateObject()
                        .ToDictionary(
                            property => property.Name,
                            property => property.Value.Clone(),
                            StringComparer.OrdinalIgnoreCase);
                    var delta = itemDocument.RootElement.EnumerateObject()
                        .Where(property => !shippedProperties.TryGetValue(property.Name, out var shippedValue) ||
                                           !JsonEquivalent(shippedValue.GetRawText(), property.Value.GetRawText()))
                        .ToList();

                    if (delta.Count == 0)
                    {
                        return new SettingsImportClassification
                        {
                            Disposition = SettingsImportDisposition.ValueIdentical
                        };
                    }

                    // The delta keeps the item's area but uses Guid.Empty as Id, matching the
                    // single-document shape MergeSparseSingleton produces; Revision is left at its
                    // default.
                    return new SettingsImportClassification
                    {
                        Disposition = SettingsImportDisposition.Store,
                        Document = new SettingsDocument
                        {
                            Area = itemValue.Area,
                            Id = Guid.Empty,
                            Json = WriteObject(delta)
                        }
                    };
                }
            }

            // All remaining kinds store the full item whenever it differs from the shipped
            // document.
            return new SettingsImportClassification
            {
                Disposition = SettingsImportDisposition.Store,
                Document = Clone(itemValue)
            };
        }

        /// <summary>
        /// Produces delete or update actions for stored documents that add nothing beyond the
        /// embedded defaults; each action carries the stored Revision as ExpectedRevision.
        /// </summary>
        public IReadOnlyList<SettingsPruneAction> PruneAgainst(
            IReadOnlyList<SettingsDocument> embedded,
            IReadOnlyList<SettingsDocument> stored)
        {
            embedded = embedded ?? Array.Empty<SettingsDocument>();
            stored = stored ?? Array.Empty<SettingsDocument>();

            // These kinds never keep redundant stored copies, so there is nothing to prune.
            if (Kind == SettingsAreaCodecKind.DefaultsOnly ||
                Kind == SettingsAreaCodecKind.CustomerOnly)
            {
                return Array.Empty<SettingsPruneAction>();
            }

            if (Kind == SettingsAreaCodecKind.SparseSingleton)
            {
                return PruneSparseSingleton(embedded, stored);
            }

            // Stored documents replace shipped ones wholesale, so they are deleted only when the
            // whole stored set equals the embedded set; a partial overlap keeps every stored
            // document.
            if (Kind == SettingsAreaCodecKind.AllOrNothing)
            {
                if (stored.Count == 0 || !DocumentSetsEquivalent(embedded, stored))
                {
                    return Array.Empty<SettingsPruneAction>();
                }

                return stored.Select(DeleteAction).ToList();
            }

            // Union areas delete each stored document whose identity maps to an embedded document
            // with equivalent JSON; two embedded documents with the same identity make
            // ToDictionary throw.
            var embeddedByIdentity = embedded.ToDictionary(Identity, StringComparer.OrdinalIgnoreCase);
            return stored
                .Where(document => embeddedByIdentity.TryGetValue(Identity(document), out var pristine) &&
                                   JsonEquivalent(pristine.Json, document.Json))
                .Select(DeleteAction)
                .ToList();
        }

        /// <summary>
        /// Overlays the single stored patch on the single shipped object; if either side is empty
        /// the other side is copied unchanged.
        /// </summary>
        private IReadOnlyList<SettingsDocument> MergeSparseSingleton(
            IReadOnlyList<KeyedSettingsDocument> shipped,
            IReadOnlyList<KeyedSettingsDocument> stored)
        {
            if (shipped.Count == 0)
            {
                return stored.Select(document => document.Clone()).ToList();
            }

            if (stored.Count == 0)
            {
                return shipped.Select(document => document.Clone()).ToList();
            }

            // More than one document on either side cannot be overlaid unambiguously, so the area
            // is rejected.
            if (shipped.Count != 1 || stored.Count != 1)
            {
                throw new InvalidOperationException(
                    "Sparse singleton area '" + Area +
                    "' must contain one shipped and at most one stored document.");
            }

            // The result uses Guid.Empty as Id and carries the stored Revision, the only persisted
            // revision involved.
            return new[]
            {
                new SettingsDocument
                {
                    Area = Area,
                    Id = Guid.Empty,
                    Json = OverlayObjects(
                        shipped[0].Document.Json,
                        stored[0].Document.Json),
                    Revision = stored[0].Document.Revision
                }
            };
        }

        /// <summary>
        /// Combines shipped and stored documents by identity; stored documents always win for a
        /// shared identity.
        /// </summary>
        private IReadOnlyList<SettingsDocument> MergeUnion(
            IReadOnlyList<KeyedSettingsDocument> shipped,
            IReadOnlyList<KeyedSettingsDocument> stored)
        {
            if (_customerFirst)
            {
                // Only the stored documents are ordered here; shipped documents are appended
                // afterwards in their given order.
                var customerFirst = SettingsAreaOrdering.Order(Area, stored)
                    .ToList();
                var knownIdentities = new HashSet<string>(
                    customerFirst.Select(document => document.Identity),
                    StringComparer.OrdinalIgnoreCase);
                // HashSet.Add returns false for identities already present, so shipped documents
                // already stored, or repeated among shipped ones, are skipped.
                customerFirst.AddRange(shipped
                    .Where(document => knownIdentities.Add(document.Identity)));

                return Clone(customerFirst);
            }

            // Without customer-first, stored documents replace shipped ones in place: shipped A,B
            // with stored B',C gives A,B',C before area ordering.
            var merged = shipped.ToList();
            var identities = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < merged.Count; index++)
            {
                // Only the first index of a repeated shipped identity is recorded, so later
                // duplicates stay in the list untouched.
                if (!identities.ContainsKey(merged[index].Identity))
                {
                    identities[merged[index].Identity] = index;
                }
            }
            foreach (var document in stored)
            {
                if (identities.TryGetValue(document.Identity, out var index))
                {
                    merged[index] = document;
                }
                else
                {
                    // Registering the appended document means a later stored document with the
                    // same identity overwrites it, so the last stored one wins.
                    identities[document.Identity] = merged.Count;
                    merged.Add(document);
                }
            }

            return Clone(SettingsAreaOrdering.Order(Area, merged));
        }

        private static IReadOnlyList<SettingsDocument> Clone(IEnumerable<KeyedSettingsDocument> documents)
        {
            return documents.Select(document => document.Clone()).ToList();
        }

        /// <summary>
        /// Strips from each stored patch the properties that match the single embedded object:
        /// embedded {"a":1} with stored {"a":1,"b":2} becomes an Update to {"b":2}, and stored
        /// {"a":1} becomes a Delete.
        /// </summary>
        private IReadOnlyList<SettingsPruneAction> PruneSparseSingleton(
            IReadOnlyList<SettingsDocument> embedded,
            IReadOnlyList<SettingsDocument> stored)
        {
            // Without exactly one embedded object there is nothing to compare against, so nothing
            // is pruned.
            if (embedded.Count != 1 || stored.Count == 0)
            {
                return Array.Empty<SettingsPruneAction>();
            }

            using (var embeddedDocument = JsonDocument.Parse(embedded[0].Json))
            {
                var shippedProperties = embeddedDocument.RootElement.EnumerateObject()
                    .ToDictionary(
                        property => property.Name,
                        property => property.Value.Clone(),
                        StringComparer.OrdinalIgnoreCase);
                var actions = new List<SettingsPruneAction>();

                foreach (var document in stored)
                {
                    using (var storedDocument = JsonDocument.Parse(document.Json))
                    {
                        var retained = storedDocument.RootElement.EnumerateObject()
                            .Where(property => !shippedProperties.TryGetValue(property.Name, out var shippedValue) ||
                                               !JsonEquivalent(shippedValue.GetRawText(), property.Value.GetRawText()))
                            .ToList();
                        // Equal counts mean no property was removed, so the stored document needs
                        // no action.
                        if (retained.Count == storedDocument.RootElement.EnumerateObject().Count())
                        {
                            continue;
                        }

                        if (retained.Count == 0)
                        {
                            actions.Add(DeleteAction(document));
                            continue;
                        }

                        actions.Add(new SettingsPruneAction
                        {
                            Kind = SettingsPruneActionKind.Update,
                            Area = document.Area,
                            Id = document.Id,
                            ExpectedRevision = document.Revision,
                            Json = WriteObject(retained)
                        });
                    }
                }

                return actions;
            }
        }

        /// <summary>
        /// Must match the identity used by KeyedSettingsDocument so import and prune pair documents
        /// the same way as Merge.
        /// </summary>
        private string Identity(SettingsDocument document)
        {
            if (!string.IsNullOrWhiteSpace(_identityProperty))
            {
                return KeyedSettingsDocument.Create(document, Area, _identityProperty).Identity;
            }

            return document.Id.ToString("D");
        }

        private static SettingsPruneAction DeleteAction(SettingsDocument document)
        {
            return new SettingsPruneAction
            {
                Kind = SettingsPruneActionKind.Delete,
                Area = document.Area,
                Id = document.Id,
                ExpectedRevision = document.Revision
            };
        }

        /// <summary>
        /// Matches documents by Id, not by identity property; a repeated Id in the right list makes
        /// ToDictionary throw.
        /// </summary>
        private static bool DocumentSetsEquivalent(
            IReadOnlyList<SettingsDocument> left,
            IReadOnlyList<SettingsDocument> right)
        {
            if (left.Count != right.Count)
            {
                return false;
            }

            var rightById = right.ToDictionary(document => document.Id);
            return left.All(document => rightById.TryGetValue(document.Id, out var match) &&
                                        JsonEquivalent(document.Json, match.Json));
        }

        /// <summary>
        /// Keeps the shipped property order, replacing values whose names match the patch ignoring
        /// case while keeping the shipped spelling, then appends patch-only properties sorted
        /// ordinally: shipped {"b":1,"a":2} with patch {"A":5,"z":0,"c":3} gives
        /// {"b":1,"a":5,"c":3,"z":0}.
        /// </summary>
        private static string OverlayObjects(string shippedJson, string patchJson)
        {
            using (var shipped = JsonDocument.Parse(shippedJson))
            using (var patch = JsonDocument.Parse(patchJson))
            {
                if (shipped.RootElement.ValueKind != JsonValueKind.Object ||
                    patch.RootElement.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidOperationException(
                        "Sparse singleton documents must be JSON objects.");
                }

                var values = patch.RootElement.EnumerateObject()
                    .ToDictionary(property => property.Name, property => property.Value.Clone(), StringComparer.OrdinalIgnoreCase);
                var merged = new List<KeyValuePair<string, JsonElement>>();

                foreach (var property in shipped.RootElement.EnumerateObject())
                {
                    if (values.TryGetValue(property.Name, out var patchValue))
                    {
                        merged.Add(new KeyValuePair<string, JsonElement>(property.Name, patchValue));
                        // Removing the matched name stops it from being appended again with the
                        // patch-only properties.
                        values.Remove(property.Name);
                    }
                    else
                    {
                        merged.Add(new KeyValuePair<string, JsonElement>(property.Name, property.Value.Clone()));
                    }
                }

                merged.AddRange(values.OrderBy(property => property.Key, StringComparer.Ordinal));
                return WriteObject(merged);
            }
        }

        /// <summary>
        /// Clones each value so the properties can be written after their source document is
        /// disposed.
        /// </summary>
        private static string WriteObject(IEnumerable<JsonProperty> properties)
        {
            return WriteObject(properties.Select(property => new KeyValuePair<string, JsonElement>(
                property.Name, property.Value.Clone())));
        }

        /// <summary>
        /// Writes the properties in the given order as one object, using relaxed escaping so
        /// non-ASCII and HTML-sensitive characters are written unescaped.
        /// </summary>
        private static string WriteObject(IEnumerable<KeyValuePair<string, JsonElement>> properties)
        {
            using (var stream = new MemoryStream())
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }))
            {
                writer.WriteStartObject();
                foreach (var property in properties)
                {
                    writer.WritePropertyName(property.Key);
                    property.Value.WriteTo(writer);
                }
                writer.WriteEndObject();
                // Flushing pushes buffered bytes into the stream before it is read; without it the
                // returned text could be truncated.
                writer.Flush();
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Compares canonical hashes ordinally; being static, its error message cannot name the
        /// area.
        /// </summary>
        private static bool JsonEquivalent(string left, string right)
        {
            try
            {
                return string.Equals(
                    IxrovikCanonicalJson.ComputeJsonHash(left),
                    IxrovikCanonicalJson.ComputeJsonHash(right),
                    StringComparison.Ordinal);
            }
            catch (JsonException error)
            {
                throw new SettingsStoreUnavailableException(
                    "A settings area contains malformed JSON: " + error.Message,
                    error);
            }
        }

        /// <summary>
        /// Copies the four document fields into a new instance so callers do not share the input
        /// object.
        /// </summary>
        private static SettingsDocument Clone(SettingsDocument document)
        {
            return new SettingsDocument
            {
                Area = document.Area,
                Id = document.Id,
                Json = document.Json,
                Revision = document.Revision
            };
        }
    }
}
