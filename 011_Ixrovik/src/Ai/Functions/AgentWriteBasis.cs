using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Agents.Execution;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Decides what an agent's refused write says and keeps the conversation's account of items and pages current after a
    /// write: an item or a page the agent has not read is read first (<c>ReadFirst</c> / <c>PageReadFirst</c>), a change
    /// made after the agent's read is refused with words that say so, and a write that went through moves the revisions
    /// the next fence compares against.
    /// </summary>
    internal static class AgentWriteBasis
    {
        internal const string FinalLayer = "final";
        internal const string SharedLayer = "shared";

        internal static string ReadFirst(string item)
        {
            AgentRevisionLedger.CurrentCall?.MarkRefusedForWantOfARead();
            return $"Read {Named(item, "the item")} before you change it (get-items, or get-page-content for a page and its components); nothing was saved.";
        }

        internal static string PageReadFirst(string page, string layer)
        {
            AgentRevisionLedger.CurrentCall?.MarkRefusedForWantOfARead();
            return $"Read the page{NamedSuffix(page)} with get-page-content{(IsShared(layer) ? " (layoutLayer 'shared')" : string.Empty)} before you change its components; nothing was changed.";
        }

        /// <summary>
        /// The provider's own reason that the page's components cannot be changed, when it gives one. Null when the
        /// provider has nothing to say or the layout cannot be read at all.
        /// </summary>
        internal static async Task<string> LayoutReadOnlyReasonAsync(IComponentsProvider provider, string layer)
        {
            if (provider is not IEditableComponentLayoutProvider editable)
            {
                return null;
            }

            try
            {
                var read = await editable.GetEditableComponentLayoutAsync(IsShared(layer) ? LayoutKind.Shared : LayoutKind.Final).ConfigureAwait(false);
                var reason = read?.Snapshot?.ReadOnlyReason;
                return string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>
        /// What the agent reads back when the provider refuses to let the page's components change: the provider's own
        /// reason, followed by a note that nothing was changed.
        /// </summary>
        internal static string LayoutNotChangeable(string reason)
            => $"{reason.TrimEnd()}{(reason.TrimEnd().EndsWith(".", StringComparison.Ordinal) ? "" : ".")} The page's components were not changed; a page read shows the same reason as page.layout.readOnlyReason.";

        internal static string ChangedSinceRead(string item)
            => $"{Capitalized(Named(item, "the item"))} changed after you read it, so nothing was saved. Read it again to see the current state before you change it.";

        internal static string DatasourceParentGone(string parent)
            => $"{Capitalized(Named(parent, "the item"))} you prepared the component's content under was removed by someone else after you read it, so nothing was added. Choose where its content goes and prepare it again with get-component-schema-with-placeholders.";

        internal static string DatasourceParentMoved(string parent)
            => $"{Capitalized(Named(parent, "the item"))} you prepared the component's content under was moved by someone else after you read it, so nothing was added. Read it again and prepare the content again with get-component-schema-with-placeholders.";

        internal static string PageChangedSinceRead(string page)
            => $"The page{NamedSuffix(page)} changed after you read it where this change goes, so nothing was changed. Read it again with get-page-content before you change it.";

        /// <summary>
        /// The conflict's own words when it explains itself; otherwise the given text.
        /// </summary>
        internal static string Words(ContentRevisionConflictException conflict, string otherwise)
            => conflict != null && conflict.IsExplained ? conflict.Message : otherwise;

        // Outside a conversation there is no ledger, so nothing is expected.
        internal static AgentItemExpectation Item(ContentEditCoordinate coordinate)
            => coordinate == null ? null : AgentRevisionLedger.Current?.ExpectItem(coordinate);

        internal static AgentLayoutExpectation Layout(ContentEditCoordinate page, string layer)
            => page == null ? null : AgentRevisionLedger.Current?.ExpectLayout(page, layer);

        internal static bool IsShared(string layer)
            => string.Equals(layer, SharedLayer, StringComparison.Ordinal);

        /// <summary>
        /// The field values a write asked for, read back the way the next read reports each field: by name and identity.
        /// </summary>
        internal static IEnumerable<AgentFieldRead> Shown(IEnumerable<Content.Editor.EditorFieldModel> fields)
            => (fields ?? Enumerable.Empty<Content.Editor.EditorFieldModel>())
                .Where(field => field != null && (!string.IsNullOrWhiteSpace(field.Name) || Guid.TryParse(field.Id, out _)))
                .Select(field => new AgentFieldRead(field.Name, Guid.TryParse(field.Id, out var id) ? id : null, field.RawValue));

        /// <summary>
        /// Advance the conversation's account of the written content item to what this conditional write made it: the
        /// receipt's revision and value hash for each written field, and the owner's move when the write moved one.
        /// </summary>
        internal static void Written(ContentEditCoordinate coordinate, EditOperation operation, IEnumerable<AgentFieldRead> written)
        {
            var ledger = AgentRevisionLedger.Current;
            var receipt = operation?.ContentWriteReceipt;
            if (ledger == null || coordinate == null || receipt == null || receipt.Deleted)
            {
                return;
            }

            ledger.ItemWritten(coordinate, FencedOn(operation), receipt.Revision, (written ?? Enumerable.Empty<AgentFieldRead>())
                .Select(field => new AgentFieldBase(field.Name, field.FieldId, receipt.FieldValueHash)));

            if (receipt.OwnerMove != null)
            {
                ledger.RevisionMoved(receipt.OwnerMove.Owner, receipt.OwnerMove.Before, receipt.OwnerMove.After);
            }
        }

        /// <summary>
        /// What a write was fenced on: a field operation's fenced revision when it has one, else the operation's expected
        /// revision.
        /// </summary>
        internal static string FencedOn(EditOperation operation)
            => (operation as EditFieldOperation)?.FencedRevision ?? operation?.ExpectedRevision;

        /// <summary>
        /// After an insertion, where the component now sits: right after the anchor when the anchor is present, else before
        /// the first component in the same slot, else at the end.
        /// </summary>
        internal static Action<IList<AgentPlacementRead>> Inserted(string slot, string anchor, string id) => placements =>
        {
            var placement = new AgentPlacementRead(id, slot, null);
            var at = anchor == null ? -1 : IndexOf(placements, anchor);
            if (at >= 0)
            {
                placements.Insert(at + 1, placement);
                return;
            }

            var end = placements.Select((existing, index) => (existing, index)).FirstOrDefault(pair => string.Equals(pair.existing.Slot, slot, StringComparison.Ordinal));
            if (end.existing != null)
            {
                placements.Insert(end.index, placement);
            }
            else
            {
                placements.Add(placement);
            }
        };

        internal static Action<IList<AgentPlacementRead>> Removed(IEnumerable<string> ids) => placements =>
        {
            foreach (var id in ids ?? Enumerable.Empty<string>())
            {
                var at = IndexOf(placements, id);
                if (at >= 0)
                {
                    placements.RemoveAt(at);
                }
            }
        };

        /// <summary>
        /// After a relocation, the component is gone from where it was and placed in <paramref name="slot"/> the way an
        /// insertion places it.
        /// </summary>
        internal static Action<IList<AgentPlacementRead>> Moved(string id, string slot, string anchor) => placements =>
        {
            Removed(new[] { id })(placements);
            Inserted(slot, anchor, id)(placements);
        };

        private static int IndexOf(IList<AgentPlacementRead> placements, string id)
        {
            for (var index = 0; index < placements.Count; index++)
            {
                if (AgentLayoutExpectation.SameKey(placements[index].Id, id))
                {
                    return index;
                }
            }

            return -1;
        }

        private static string Named(string name, string otherwise)
            => string.IsNullOrWhiteSpace(name) ? otherwise : $"'{name.Trim()}'";

        private static string NamedSuffix(string name)
            => string.IsNullOrWhiteSpace(name) ? string.Empty : $" '{name.Trim()}'";

        private static string Capitalized(string text)
            => string.IsNullOrEmpty(text) || !char.IsLower(text[0]) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
    }
}
