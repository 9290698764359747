using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.ComponentConversion
{
    // A content target's own values, keyed by field id and by name. The first occurrence of a key wins,
    // so a duplicated field never overrides an earlier value.
    public sealed class ConversionOwnValues
    {
        private readonly Dictionary<Guid, FieldValue> _byId = new Dictionary<Guid, FieldValue>();
        private readonly Dictionary<string, FieldValue> _byName = new Dictionary<string, FieldValue>(StringComparer.OrdinalIgnoreCase);

        public ConversionOwnValues(ContractRow row, IEnumerable<FieldValue> ownFields)
        {
            // A null row throws at once, because every property below reads from it.
            Row = row ?? throw new ArgumentNullException(nameof(row));

            foreach (FieldValue field in ownFields ?? Enumerable.Empty<FieldValue>())
            {
                // Fields without a canonical value are not own values.
                if (field == null || string.IsNullOrEmpty(field.CanonicalValue))
                {
                    continue;
                }

                // An empty id is no key, and a first occurrence is never overridden.
                if (field.FieldId.HasValue && field.FieldId.Value != Guid.Empty && !_byId.ContainsKey(field.FieldId.Value))
                {
                    _byId[field.FieldId.Value] = field;
                }

                // Names are matched ignoring case, so "Title" and "title" are one key and the
                // first wins.
                if (!string.IsNullOrWhiteSpace(field.Name) && !_byName.ContainsKey(field.Name))
                {
                    _byName[field.Name] = field;
                }
            }
        }

        public ContractRow Row { get; }

        public string StoreId => Row.StoreId;
        public Guid ItemId => Row.ItemId;
        public string Locale => Row.Locale;
        public int Version => Row.Version;

        // The field's own value, by id or by name, or null when the row does not own it.
        public string Get(Guid fieldId)
        {
            return fieldId != Guid.Empty && _byId.TryGetValue(fieldId, out FieldValue field) ? field.CanonicalValue : null;
        }

        public string Get(string fieldName)
        {
            return !string.IsNullOrWhiteSpace(fieldName) && _byName.TryGetValue(fieldName, out FieldValue field) ? field.CanonicalValue : null;
        }

        // The field record by id, or null when the row does not own it.
        public FieldValue Field(Guid fieldId)
        {
            return fieldId != Guid.Empty && _byId.TryGetValue(fieldId, out FieldValue field) ? field : null;
        }

        /// <summary>
        /// Counts only fields keyed by id; fields that have only a name are left out.
        /// </summary>
        public int Count => _byId.Count;
    }
}
