using Ixrovik.Contentful.Cda;
using Ixrovik.Content;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful
{
    public sealed partial class ContentfulItemProvider : IContentfulMediaUploadStatement,
        IContentfulPublishingStatement, IDisposable, IContentfulHierarchyReadStatement,
        IContentfulHierarchyWriteStatement, IContentfulCreationStatement, IContentfulLocalesStatement,
        IContentfulLayoutReadStatement, IContentfulLayoutWriteStatement,
        Ixrovik.Contentful.Preview.IContentfulCurrentEntries
    {
        internal sealed partial record ContentfulSlotLayoutRead;

        internal sealed record ContentfulSlotWriteResult(
            ContentConditionalWriteReceipt Receipt, string? Preimage,
            IReadOnlyList<ContentfulSlotCell> Before,
            IReadOnlyList<ContentfulSlotCell> After)
        {
            internal IReadOnlyList<string> Materialized { get; init; } = Array.Empty<string>();
        }

        /// <summary>
        /// Indexes are the source position before removal and the target position after it.
        /// </summary>
        internal sealed record ContentfulSlotMove(string SourceFieldId, int SourceIndex,
            string TargetFieldId, int TargetIndex);

        /// <summary>
        /// Edits slot lists of the paired page entry in the CMA body. Each write picks the list of
        /// the field's own language, copying the value it was resolved from onto it first when
        /// there is none.
        /// </summary>
        internal sealed partial class ContentfulSlotEditor
        {
            private readonly ContentfulSlotLocales _locales;
            private readonly string _contentTypeId;
            private readonly IReadOnlyList<CdaContentTypeField> _slots;
            /// <summary>
            /// Field ids are recorded once each and compared by ordinal, which matches slot lookup.
            /// </summary>
            private readonly HashSet<string> _materialized = new(StringComparer.Ordinal);

            internal ContentfulSlotEditor(JsonObject fields, ContentfulSlotLocales locales,
                string? contentTypeId, IReadOnlyList<CdaContentTypeField> slots)
            {
                Fields = fields;
                _locales = locales ?? throw new ArgumentNullException(nameof(locales));
                _contentTypeId = contentTypeId!;
                _slots = slots;
                // Before is read once, before any edit, while After is read again from Fields on
                // every access.
                Before = ReadCells(fields, locales, contentTypeId, slots);
            }

            internal ContentfulSlotEditor(JsonObject fields, string locale, string? contentTypeId,
                IReadOnlyList<CdaContentTypeField> slots)
                : this(fields, ContentfulSlotLocales.Shared(locale), contentTypeId, slots)
            {
            }

            public JsonObject Fields { get; }

            public IReadOnlyList<ContentfulSlotCell> Before { get; }

            public IReadOnlyList<ContentfulSlotCell> After =>
                ReadCells(Fields, _locales, _contentTypeId, _slots);

            /// <summary>
            /// The shared body's locale set, which gives the locale each field's own-language cell
            /// is written into.
            /// </summary>
            internal ContentfulSlotLocales Locales => _locales;

            /// <summary>
            /// Slots whose own-language cell was written for the first time over a value they
            /// showed through another locale.
            /// </summary>
            public IReadOnlyCollection<string> Materialized => _materialized;

            /// <summary>
            /// Puts a link to the entry with the given id into an empty one-entry slot, or into
            /// the list at the index, clamped to its bounds. Returns the index it landed on and the
            /// list's new count.
            /// </summary>
            public (int Index, int Count) Insert(string fieldId, int index, string entrySysId)
            {
                var shown = Shown(fieldId);
                // A one-entry slot takes the link only when nothing shows in it, including a value
                // shown from another locale. The index is ignored and the result is always (0, 1).
                if (HoldsOne(fieldId))
                {
                    if (shown != null)
                    {
                        throw Occupied(fieldId, shown);
                    }

                    RequireWritable(fieldId);
                    Write(fieldId, Link(entrySysId));
                    return (0, 1);
                }

                // A shown value that is neither a link list nor absent is refused before OwnArray
                // could overwrite it with a new list.
                if (shown is not null and not JsonArray)
                {
                    throw new ContentOperationRefusedException(
                        ContentOperationRefusalReason.InvalidRequest,
                        $"Slot '{fieldId}' does not hold a reference array on the paired page entry.");
                }

                var array = OwnArray(fieldId);
                // The index is clamped rather than rejected. On a list of 3, index 10 places the
                // link at 3 and index -2 places it at 0.
                var placed = Math.Clamp(index, 0, array.Count);
                array.Insert(placed, Link(entrySysId));
                return (placed, array.Count);
            }

            /// <summary>
            /// The index of the given occurrence of the entry in the one-entry slot or the list,
            /// or -1 when there is none.
            /// </summary>
            public int IndexOf(string fieldId, Guid itemId, int occurrence = 0)
            {
                // A negative occurrence never matches, so it returns -1 without reading the slot.
                if (occurrence < 0)
                {
                    return -1;
                }

                var shown = Shown(fieldId);
                if (HoldsOne(fieldId))
                {
                    // A one-entry slot has only occurrence 0.
                    return occurrence == 0 && TryReadLink(shown, out var linked)
                        && ContentfulIds.Entry(linked) == itemId
                        ? 0
                        : -1;
                }

                // An unreadable or absent value reads as not found rather than refusing.
                if (shown is not JsonArray array)
                {
                    return -1;
                }

                for (var index = 0; index < array.Count; index++)
                {
                    // The post-decrement counts matches only. With occurrence 1, the first match
                    // turns it into 0 and the second match is returned.
                    if (TryReadLink(array[index], out var id) && ContentfulIds.Entry(id) == itemId
                        && occurrence-- == 0)
                    {
                        return index;
                    }
                }

                return -1;
            }

            /// <summary>
            /// The (slot, index) of the occurrence of the entry: the named slot, or the first slot,
            /// in definition order, holding it.
            /// </summary>
            public (string FieldId, int Index)? Find(Guid itemId, string? fieldId, int occurrence)
            {
                if (fieldId != null)
                {
                    var index = IndexOf(fieldId, itemId, occurrence);
                    return index < 0 ? default(ValueTuple<string, int>?) : (fieldId, index);
                }

                foreach (var slot in _slots)
                {
                    // Without a named slot, each slot is searched for its first occurrence only,
                    // and the occurrence argument is not used.
                    if (IndexOf(slot.Id, itemId, 0) is var found and >= 0)
                    {
                        return (slot.Id, found);
                    }
                }

                return default;
            }

            /// <summary>
            /// Removes the item at the index: clears a one-entry slot, or removes it from the
            /// list of the slot's own language. A slot holding a value that is not a list of entry
            /// links refuses.
            /// </summary>
            public void RemoveAt(string fieldId, int index)
            {
                // A one-entry slot is cleared whatever the index is.
                if (HoldsOne(fieldId))
                {
                    RequireWritable(fieldId);
                    Clear(fieldId);
                    return;
                }

                // RemoveAt on the JsonArray throws for an index outside the list. The own list may
                // first be materialized as a copy of the shown one.
                var array = OwnArray(fieldId);
                array.RemoveAt(index);
                AfterArrayShrank(fieldId);
            }

            /// <summary>
            /// A localized field keeps no empty list for one locale: the empty own list is dropped,
            /// and when another locale's components would then show through, the edit refuses.
            /// </summary>
            private void AfterArrayShrank(string fieldId)
            {
                var field = SlotOf(fieldId);
                if (field is not { Localized: true })
                {
                    return;
                }

                var locale = LocaleOf(fieldId);
                // Only an own-language list that has just become empty is dropped. A list still
                // holding links, or a value under another locale, is left as it is.
                if (Fields[fieldId] is not JsonObject byLocale || Own(byLocale, locale) is not JsonArray owned
                    || owned.Count > 0)
                {
                    return;
                }

                // The own key is removed before resolving, so the check below sees exactly what
                // the page would fall back to.
                RemoveKey(byLocale, locale);
                if (byLocale.Count == 0)
                {
                    Fields.Remove(fieldId);
                }

                // Any links shown from another locale after the drop would replace the emptied
                // list, so the edit refuses instead. The key has already been removed from Fields
                // at this point.
                var resolved = ContentfulSlotCells.Resolve(Fields, field, _locales);
                if (resolved.SysIds.Count > 0)
                {
                    throw new ContentOperationRefusedException(
                        ContentOperationRefusalReason.StaleRevision,
                        $"Slot '{fieldId}' cannot be emptied in {locale}: Contentful keeps no empty list for one language, " +
                        $"so the page would show {resolved.Locale}'s components here again. Nothing was changed.");
                }
            }

            /// <summary>
            /// Moves an entry from its occurrence in the source slot into the target, a one-entry slot
            /// or a list, before index (clamped to its bounds). The entry keeps its id. An occupied
            /// one-entry target refuses, and the source slot refuses exactly the edits its removal
            /// would.
            /// </summary>
            public ContentfulSlotMove Move(Guid itemId, string sourceFieldId, int occurrence,
                string targetFieldId, int index)
            {
                // The target is checked before anything is read or removed, so an unknown target
                // slot refuses while the source slot is still untouched.
                if (!_slots.Any(slot => string.Equals(slot.Id, targetFieldId, StringComparison.Ordinal)))
                {
                    throw new ContentOperationRefusedException(
                        ContentOperationRefusalReason.InvalidRequest,
                        $"Slot '{targetFieldId}' is not a slot of the paired page entry.");
                }

                var targetShown = Shown(targetFieldId);
                var targetOne = HoldsOne(targetFieldId);
                if (!targetOne && targetShown is not null and not JsonArray)
                {
                    throw new ContentOperationRefusedException(
                        ContentOperationRefusalReason.InvalidRequest,
                        $"Slot '{targetFieldId}' does not hold a reference array on the paired page entry.");
                }

                string source;
                int sourceIndex;
                // The source is located before the target's occupancy is judged. A one-entry
                // target that already holds this same entry is then handled as a no-op on the next
                // steps rather than refused as occupied.
                if (Find(itemId, sourceFieldId, occurrence) is { } found)
                {
                    (source, sourceIndex) = found;
                }
                else
                {
                    throw new ContentOperationRefusedException(
                        ContentOperationRefusalReason.StaleRevision,
                        $"Component {itemId:B} is not linked in a slot of this page at the expected revision.");
                }

                if (targetOne)
                {
                    // Moving the one link of a one-entry slot onto itself changes nothing, so
                    // nothing is written and no own-language cell is materialized.
                    if (string.Equals(source, targetFieldId, StringComparison.Ordinal))
                    {
                        return new ContentfulSlotMove(source, 0, targetFieldId, 0);
                    }

                    if (targetShown is not null)
                    {
                        throw Occupied(targetFieldId, targetShown);
                    }
                }

                // Both slots are checked for unreadable values before the source is cut, so a
                // refusal cannot leave the link removed but never placed.
                RequireWritable(source);
                RequireWritable(targetFieldId);
                JsonNode link;
                if (HoldsOne(source))
                {
                    // The shown node still belongs to the field's JSON tree, and Clear next
                    // detaches or replaces it. A System.Text.Json node can have only one parent,
                    // so a copy is taken to be written into the target.
                    link = Shown(source)!.DeepClone();
                    Clear(source);
                }
                else
                {
                    var sourceArray = OwnArray(source);
                    // RemoveAt on the next line detaches this node from the source list, so the
                    // same instance can be inserted into the target without a copy.
                    link = sourceArray[sourceIndex]!;
                    sourceArray.RemoveAt(sourceIndex);
                    // When source and target are the same list, the entry is put back just below.
                    // A briefly empty list must not be dropped or refused as if it had been
                    // emptied for good.
                    if (!string.Equals(source, targetFieldId, StringComparison.Ordinal))
                    {
                        AfterArrayShrank(source);
                    }
                }

                if (targetOne)
                {
                    Write(targetFieldId, link);
                    return new ContentfulSlotMove(source, sourceIndex, targetFieldId, 0);
                }

                var targetArray = OwnArray(targetFieldId);
                // The clamp uses the count after removal. Moving within one list of 3 with index 5
                // lands at 2, the new end.
                var position = Math.Clamp(index, 0, targetArray.Count);
                targetArray.Insert(position, link);
                return new ContentfulSlotMove(source, sourceIndex, targetFieldId, position);
            }

            /// <summary>
            /// Stores one cell of a slot at the slot's own locale: the node when there is one, or
            /// removes that locale when the node is null.
            /// </summary>
            public void SetCell(string fieldId, JsonNode? cell) =>
                SetState(fieldId, LocaleOf(fieldId), cell != null, cell);

            /// <summary>
            /// Sets one locale of a slot explicitly: a copy of the node under the locale when it is
            /// present, or the locale removed when it is not, dropping the field once no locale is
            /// left.
            /// </summary>
            public void SetState(string fieldId, string locale, bool present, JsonNode? cell)
            {
                if (!present)
                {
                    // Removing a locale from a field that has no locale object does nothing. A
                    // field left with no locales is dropped entirely.
                    if (Fields[fieldId] is JsonObject remaining)
                    {
                        RemoveKey(remaining, locale);
                        if (remaining.Count == 0)
                        {
                            Fields.Remove(fieldId);
                        }
                    }

                    return;
                }

                if (Fields[fieldId] is not JsonObject byLocale)
                {
                    Fields[fieldId] = byLocale = new JsonObject();
                }
                // Any existing entry for this locale is removed before assigning, so the field
                // keeps a single cell for the locale.
                RemoveKey(byLocale, locale);
                // The node is copied, so the caller's node is never attached to Fields and can
                // still be used or attached elsewhere.
                byLocale[locale] = cell?.DeepClone();
            }

            /// <summary>
            /// The locale an edit of this slot writes: the slot's own cell locale, or the default
            /// locale for a field the content type does not define as a slot.
            /// </summary>
            internal string LocaleOf(string fieldId)
            {
                var slot = SlotOf(fieldId);
                return slot == null ? _locales.DefaultLocale : _locales.CellLocale(slot);
            }

            /// <summary>
            /// The node the slot shows after locale resolution when it holds one link, a list, or a
            /// value that cannot be read as links; null otherwise, and for a field that is no slot.
            /// </summary>
            private JsonNode? Shown(string fieldId)
            {
                var field = SlotOf(fieldId);
                if (field == null)
                {
                    return null;
                }

                var resolved = ContentfulSlotCells.Resolve(Fields, field, _locales);
                // Empty or absent states give null, so callers treat them as free slots.
                return resolved.State is ContentfulCellState.One or ContentfulCellState.Many
                    or ContentfulCellState.Unreadable ? resolved.Node : null;
            }

            /// <summary>
            /// This slot's list in its own language as a writable JsonArray. When the own language
            /// holds no list yet, a copy of the shown list (or an empty one) is written under it
            /// first, and a slot that showed a value from another locale is recorded as materialized.
            /// </summary>
            private JsonArray OwnArray(string fieldId)
            {
                RequireWritable(fieldId);
                var locale = LocaleOf(fieldId);
                if (Fields[fieldId] is JsonObject byLocale
                    && Own(byLocale, locale) is JsonArray owned)
                {
                    return owned;
                }

                var shown = Shown(fieldId);
                // The shown list is copied, so edits to the own list never alter the locale it was
                // resolved from.
                var array = shown is JsonArray sourceArray
                    ? (JsonArray)sourceArray.DeepClone()
                    : new JsonArray();
                // An own cell written over an empty slot is not materialization. Only a slot that
                // showed something from another locale counts.
                if (shown is not null && !IsOwn(fieldId))
                {
                    _materialized.Add(fieldId);
                }

                if (Fields[fieldId] is not JsonObject own)
                {
                    Fields[fieldId] = own = new JsonObject();
                }
                RemoveKey(own, locale);
                own[locale] = array;
                return array;
            }

            private void Write(string fieldId, JsonNode link)
            {
                // A one-entry slot shown from another locale gets its own cell here, which is
                // recorded before SetState makes the cell its own.
                if (!IsOwn(fieldId) && Shown(fieldId) is not null)
                {
                    _materialized.Add(fieldId);
                }
                SetState(fieldId, LocaleOf(fieldId), true, link);
            }

            private void Clear(string fieldId)
            {
                // A localized slot is cleared by writing null under its own locale, so another
                // locale's value does not show through. A non-localized slot has its locale
                // removed outright.
                var present = SlotOf(fieldId)?.Localized ?? false;
                // Materialization is recorded before the write. Once SetState has written the own
                // locale, IsOwn would report true.
                if (present && !IsOwn(fieldId))
                {
                    _materialized.Add(fieldId);
                }
                SetState(fieldId, LocaleOf(fieldId), present, null);
            }

            /// <summary>
            /// The locale key is matched exactly first, then ignoring case, in the same way Own
            /// reads it.
            /// </summary>
            private bool IsOwn(string fieldId) =>
                Fields[fieldId] is JsonObject byLocale
                    && (byLocale.ContainsKey(LocaleOf(fieldId))
                        || byLocale.Any(
                            pair => string.Equals(pair.Key, LocaleOf(fieldId), StringComparison.OrdinalIgnoreCase)));

            /// <summary>
            /// Refuses edits of a slot whose value is not a list of entry links.
            /// </summary>
            private void RequireWritable(string fieldId)
            {
                var field = SlotOf(fieldId);
                // A field that is no slot is never refused here. Only a slot whose resolved value
                // cannot be read as entry links is refused.
                if (field != null
                    && ContentfulSlotCells.Resolve(Fields, field, _locales).State
                        == ContentfulCellState.Unreadable)
                {
                    throw new ContentOperationRefusedException(
                        ContentOperationRefusalReason.InvalidRequest,
                        $"Slot '{fieldId}' holds a value that is not a list of entry links; it is shown as it is and not changed here.");
                }
            }

            private CdaContentTypeField? SlotOf(string fieldId) =>
                _slots.FirstOrDefault(slot => string.Equals(slot.Id, fieldId, StringComparison.Ordinal));

            private bool HoldsOne(string fieldId) =>
                SlotOf(fieldId) is { } slot && SlotModel.HoldsOne(slot);

            private static JsonNode? Own(JsonObject byLocale, string locale)
            {
                // The exact key is preferred, and a case-insensitive match is only the fallback.
                // When two keys differ only by case, the exact one wins.
                if (byLocale.TryGetPropertyValue(locale, out var held))
                {
                    return held;
                }

                foreach (var (key, value) in byLocale)
                {
                    if (string.Equals(key, locale, StringComparison.OrdinalIgnoreCase))
                    {
                        return value;
                    }
                }

                return null;
            }
        }
    }
}
