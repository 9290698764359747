using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// One field as a read returned it, named by its name, its key or both, with its value.
    /// </summary>
    public sealed class AgentFieldRead
    {
        public AgentFieldRead(string name, Guid? fieldId, string value)
        {
            // At least one of name and key must be given, and the empty Guid does not count as a
            // key.
            if (string.IsNullOrWhiteSpace(name) && (!fieldId.HasValue || fieldId.Value == Guid.Empty))
            {
                throw new ArgumentException("A field is named by its name or its key.", nameof(name));
            }
            Name = name;
            // The empty Guid becomes null, so code downstream need only test HasValue.
            FieldId = fieldId.HasValue && fieldId.Value == Guid.Empty ? (Guid?)null : fieldId;
            Value = value;
        }

        public string Name { get; }

        public Guid? FieldId { get; }

        public string Value { get; }
    }

    /// <summary>
    /// One field a write wrote, by the hash of its stored value. Without a hash, what was known of
    /// the field is dropped.
    /// </summary>
    public sealed class AgentFieldBase
    {
        public AgentFieldBase(string name, Guid? fieldId, string storedHash)
        {
            if (string.IsNullOrWhiteSpace(name) && (!fieldId.HasValue || fieldId.Value == Guid.Empty))
            {
                throw new ArgumentException("A field is named by its name or its key.", nameof(name));
            }
            Name = name;
            FieldId = fieldId.HasValue && fieldId.Value == Guid.Empty ? (Guid?)null : fieldId;
            // A blank hash is turned into null, which ItemWritten takes as a request to drop the
            // field's base.
            StoredHash = string.IsNullOrWhiteSpace(storedHash) ? null : storedHash;
        }

        public string Name { get; }

        public Guid? FieldId { get; }

        public string StoredHash { get; }
    }

    /// <summary>
    /// What one read of an item returned: the revision the store held, every field with its value,
    /// the name, and the place. What the agent ledger records against a conversation.
    /// </summary>
    public sealed class AgentItemRead
    {
        public AgentItemRead(
            ContentEditCoordinate coordinate,
            string revision,
            IEnumerable<AgentFieldRead> fields = null,
            string name = null,
            Guid? parentId = null)
        {
            Coordinate = coordinate ?? throw new ArgumentNullException(nameof(coordinate));
            if (string.IsNullOrWhiteSpace(revision))
            {
                // A read without a revision cannot later fence a write, so it is refused here
                // rather than recorded.
                throw new ArgumentException("An editable read names the store's revision.", nameof(revision));
            }
            Revision = revision;
            Fields = (fields ?? Enumerable.Empty<AgentFieldRead>()).ToList();
            Name = name;
            // The empty Guid means no parent; it is held as null, so a read that gives it leaves a
            // known parent in place.
            ParentId = parentId.HasValue && parentId.Value == Guid.Empty ? (Guid?)null : parentId;
        }

        public ContentEditCoordinate Coordinate { get; }

        public string Revision { get; }

        public IReadOnlyList<AgentFieldRead> Fields { get; }

        public string Name { get; }

        public Guid? ParentId { get; }
    }

    /// <summary>
    /// One placement a layout read returned: its instance key, its slot and, where there is one,
    /// the content placed.
    /// </summary>
    public sealed class AgentPlacementRead
    {
        public AgentPlacementRead(string id, string slot, ContentEditCoordinate content = null)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("A placement has an instance key.", nameof(id));
            }
            Id = id;
            // A null slot is held as empty text.
            Slot = slot ?? string.Empty;
            Content = content;
        }

        public string Id { get; }

        public string Slot { get; }

        public ContentEditCoordinate Content { get; }
    }

    public sealed class AgentLayoutRead
    {
        public AgentLayoutRead(
            ContentEditCoordinate page,
            string layer,
            string revision,
            IEnumerable<AgentPlacementRead> placements)
        {
            Page = page ?? throw new ArgumentNullException(nameof(page));
            if (string.IsNullOrWhiteSpace(layer))
            {
                throw new ArgumentException("A layout is read at a layer.", nameof(layer));
            }
            if (string.IsNullOrWhiteSpace(revision))
            {
                throw new ArgumentException("A layout read names the store's revision.", nameof(revision));
            }
            Layer = layer;
            Revision = revision;
            // The placements are copied, so a later change to the source cannot reach the ledger.
            Placements = (placements ?? throw new ArgumentNullException(nameof(placements))).ToList();
        }

        public ContentEditCoordinate Page { get; }

        public string Layer { get; }

        public string Revision { get; }

        public IReadOnlyList<AgentPlacementRead> Placements { get; }
    }

    /// <summary>
    /// The base each field of one item was last read at, by its key and by its name; the key is
    /// tried first.
    /// </summary>
    public sealed class AgentFieldBases
    {
        private readonly IReadOnlyDictionary<string, string> _byName;
        private readonly IReadOnlyDictionary<Guid, string> _byId;

        internal AgentFieldBases(IReadOnlyDictionary<string, string> byName, IReadOnlyDictionary<Guid, string> byId)
        {
            _byName = byName;
            _byId = byId;
        }

        public string Of(string name, Guid? fieldId)
        {
            // The key is looked up first; the name is used only when the key is missing or
            // unknown, so a renamed field keeps its base if its key is known.
            if (fieldId.HasValue && fieldId.Value != Guid.Empty && _byId.TryGetValue(fieldId.Value, out var byId))
            {
                return byId;
            }
            return string.IsNullOrWhiteSpace(name) || !_byName.TryGetValue(name, out var byName)
                ? null
                : byName;
        }
    }

    /// <summary>
    /// What this conversation's ledger last read of an item: the revision, the base of each field,
    /// its name and its place, so a write can be checked against what was read.
    /// </summary>
    public sealed class AgentItemExpectation
    {
        internal AgentItemExpectation(
            ContentEditCoordinate coordinate,
            string revision,
            AgentFieldBases bases,
            string name,
            Guid? parentId)
        {
            Coordinate = coordinate;
            Revision = revision;
            Bases = bases;
            Name = name;
            ParentId = parentId;
        }

        public ContentEditCoordinate Coordinate { get; }

        public string Revision { get; }

        public AgentFieldBases Bases { get; }

        /// <summary>The name last read or written, if any.</summary>
        public string Name { get; }

        public Guid? ParentId { get; }
    }
}
