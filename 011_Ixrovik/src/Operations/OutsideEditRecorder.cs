using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Models;
using Ixrovik.TreeIndicators;
using Ixrovik.Triggers;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Helpers that bring an outside mark's field identity onto the row it belongs to.
    /// </summary>
    internal static class OutsideEditRows
    {
        /// <summary>Copies the field identity from an operation's outside mark onto the field
        /// operation when the operation does not carry it itself.</summary>
        internal static void ShowMark(EditOperation operation)
        {
            // Only field operations carrying an outside mark are touched; a field name or type the
            // operation already has is never overwritten.
            if (operation?.Outside == null || !(operation is EditFieldOperation field))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(field.FieldName))
            {
                field.FieldName = operation.Outside.FieldName;
            }
            if (string.IsNullOrWhiteSpace(field.FieldType))
            {
                field.FieldType = operation.Outside.FieldType;
            }
        }
    }

    /// <summary>
    /// Records a save Ixrovik did not make, into the ordinary edit-history log, notifies
    /// connected clients and queues the item-modified trigger. The recorded rows are not
    /// undoable.
    /// </summary>
    public sealed class OutsideEditRecorder : IOutsideEditRecorder
    {
        internal const string NotUndoableReason = "Not undoable: the change was made outside Ixrovik.";

        internal const string TriggerSource = "outside";

        private readonly EditOperationSqlStore _history;
        private readonly RecentActivityCache _activity;
        private readonly IAgentTriggerService _triggers;
        private readonly IPageItemLookup _pages;
        private readonly IContentStores _stores;
        private readonly IRealtimeBroadcaster _realtime;

        public OutsideEditRecorder(EditOperationSqlStore history, RecentActivityCache activity,
            IAgentTriggerService triggers, IPageItemLookup pages, IContentStores stores,
            IRealtimeBroadcaster realtime = null)
        {
            _history = history;
            _activity = activity;
            _triggers = triggers;
            _pages = pages;
            _stores = stores;
            _realtime = realtime;
        }

        public async Task<OutsideEditRecordResult> RecordAsync(OutsideEdit edit, CancellationToken cancellationToken = default)
        {
            if (edit == null) throw new ArgumentNullException(nameof(edit));
            // Burst, item and store feed the row ids, the activity address and the trigger dedupe
            // key, so all three are required.
            if (edit.BurstId == Guid.Empty || edit.ItemId == Guid.Empty || string.IsNullOrWhiteSpace(edit.StoreId))
            {
                throw new ArgumentException("An outside edit names its burst, its store and its item.", nameof(edit));
            }

            var result = new OutsideEditRecordResult();

            // A save with nothing in it says nothing; writing a row and notifying over a
            // change that changed nothing would only teach the reader to ignore the feed.
            if (edit.ValuesKnown && edit.Changes.Count == 0)
            {
                result.History = OutsideHistoryOutcome.AlreadyPresent;
                result.Detail = "No field value changed.";
                return result;
            }

            var described = await DescribeAsync(edit, cancellationToken).ConfigureAwait(false);

            // An untracked item is labelled by its resolved type name.
            if (edit.Untracked)
            {
                described.TypeName = TypeNameOf(edit);
            }

            try
            {
                // Row building sits inside the try so a failure there reports as a failed history
                // outcome instead of throwing.
                var rows = Rows(edit, described);
                if (_history == null)
                {
                    // No resolver wired means edits cannot be persisted on this host; a
                    // thrown error surfaces to the caller rather than silently dropping it.
                    throw new InvalidOperationException("No edit history store is composed on this host.");
                }

                // Zero persisted rows means every row id already existed, so the burst counts as
                // already recorded.
                int persisted = _history.AddEditOperationsOnce(rows);

                result.History = persisted > 0 ? OutsideHistoryOutcome.Written : OutsideHistoryOutcome.AlreadyPresent;
            }
            catch (SqlException duplicate) when (duplicate.Number is 2627 or 2601)
            {
                // A concurrent recording of the same burst already wrote the rows.
                result.History = OutsideHistoryOutcome.AlreadyPresent;
            }
            catch (Exception error)
            {
                result.History = OutsideHistoryOutcome.Failed;
                result.Detail = "History: " + error.GetType().Name + ": " + error.Message;
            }

            // Tell connected clients that the edit history changed.
            if (result.History != OutsideHistoryOutcome.Failed && _realtime != null)
            {
                try
                {
                    if (!_realtime.BroadcastMessageToEveryone("edit-history-changed", new EmptyPayload()))
                    {
                        throw new InvalidOperationException("The edit history invalidation could not be queued.");
                    }
                }
                catch (Exception notifyError)
                {
                    result.History = OutsideHistoryOutcome.Failed;
                    result.Detail = "History notification: " + notifyError.GetType().Name + ": " + notifyError.Message;
                }
            }

            // Activity is updated even when history failed.
            _activity?.OnItemModified(new ContentItemAddress(edit.StoreId, edit.ItemId), edit.OccurredAtUtc);

            if (_triggers != null)
            {
                try
                {
                    // The dedupe key is per burst, so repeated calls for the same burst queue the
                    // trigger once.
                    result.Targets = (await _triggers.QueueOnceAsync(
                        "item-modified",
                        TriggerData(edit, described),
                        DedupeKey(edit)).ConfigureAwait(false)).ToList();
                }
                catch (Exception error)
                {
                    result.Targets = new List<OutsideTriggerTargetResult>
                    {
                        new OutsideTriggerTargetResult
                        {
                            Target = "item-modified",
                            Status = OutsideTriggerTargetStatus.Failed,
                            Detail = error.GetType().Name + ": " + error.Message
                        }
                    };
                }
            }

            return result;
        }

        /// <summary>One key per burst, so the trigger is queued once for the whole burst.</summary>
        internal static string DedupeKey(OutsideEdit edit)
        {
            // "N" format gives 32 hex digits without hyphens.
            return "outside:" + edit.BurstId.ToString("N");
        }

        /// <summary>Deterministic per burst, locale, field and segment, so a retry recomputes the
        /// same ids and every row of a burst gets its own id.</summary>
        internal static string RowId(Guid burstId, string locale, string fieldId, int segment)
        {
            // SHA-256 over a prefixed, newline-separated string.
            using (var hash = SHA256.Create())
            {
                // A missing locale or field id hashes as an empty segment, so the valueless burst
                // row always gets the same id.
                byte[] digest = hash.ComputeHash(Encoding.UTF8.GetBytes(
                    "outside-edit\n" + burstId.ToString("N")
                    + "\n" + (locale ?? string.Empty)
                    + "\n" + (fieldId ?? string.Empty)
                    + "\n" + segment));

                // The first 16 of the 32 digest bytes form the Guid.
                var bytes = new byte[16];
                Array.Copy(digest, bytes, 16);
                // A well-formed version and variant, so the value reads as the Guid it is.
                bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
                bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
                return new Guid(bytes).ToString("D");
            }
        }

        private string TypeNameOf(OutsideEdit edit)
        {
            // No type name for a missing or empty template id, or for stores read as a person.
            if (edit.TemplateId == null || edit.TemplateId == Guid.Empty || PersonReadRoute.ReadsAsPerson(edit.StoreId))
            {
                return null;
            }

            try
            {
                var catalog = PersonReadRoute.Resolve(_stores, edit.StoreId)?.Types;

                // A non-null key proves the id names a content type.
                var key = catalog?.TypeKeyOf(edit.StoreId, edit.TemplateId.Value);
                // Any lookup failure yields no name, and the label falls back to the resource
                // kind.
                return key == null ? null : catalog.DescribeType(edit.StoreId, key)?.Name;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private async Task<Described> DescribeAsync(OutsideEdit edit, CancellationToken cancellationToken)
        {
            var described = new Described();

            // Nothing of an untracked item is read.
            if (edit.Untracked)
            {
                return described;
            }

            // Where the store reads as a person, the item is read only under the single linked
            // person's own credential.
            Func<Described> read = () =>
            {
                // Version 0 is passed on every read.
                var row = ContractRowReads.Describe(edit.StoreId, edit.ItemId, Locale(edit), 0);
                return new Described
                {
                    Row = row,
                    Page = row == null ? null
                        : _pages?.FindPageRow(row.StoreId, row.ItemId, row.Locale, row.Version),

                    Owner = TriggerPageScope.PageOf(row?.Stub)
                };
            };

            try
            {
                if (!PersonReadRoute.ReadsAsPerson(edit.StoreId))
                {
                    return read();
                }

                // Without exactly one linked person with a subject id, nothing is read and the row
                // is built from the edit alone.
                OutsideEditActor person = edit.SingleLinkedPerson();
                if (person == null || string.IsNullOrWhiteSpace(person.SubjectId))
                {
                    return described;
                }

                return await PersonReadRoute.RunInOwnScopeAsync(
                    new ActingSubject(ActingSubjectKind.Person, person.SubjectId, person.UserName),
                    _stores,
                    () => Task.FromResult(read()),
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return described;
            }
        }

        private static string Locale(OutsideEdit edit)
        {
            // Falls back to the first change's locale, then to an empty string when there are no
            // changes.
            return string.IsNullOrWhiteSpace(edit.Locale)
                ? edit.Changes.Select(change => change.Locale).FirstOrDefault() ?? string.Empty
                : edit.Locale;
        }

        private List<EditOperation> Rows(OutsideEdit edit, Described described)
        {
            var user = UserOf(edit);

            // A known value is one row per changed field; otherwise the burst is one row
            // that names no values.
            var rows = new List<EditOperation>();
            if (edit.ValuesKnown)
            {
                foreach (OutsideFieldChange change in edit.Changes)
                {
                    // The field name falls back to the field id; the row id uses FieldId and
                    // Segment, so two changes with the same locale, field and segment share an id.
                    rows.Add(Row(edit, described, user, change.Locale, change.ContractFieldId,
                        change.FieldName ?? change.FieldId, change.FieldType, change.Before, change.After,
                        RowId(edit.BurstId, change.Locale, change.FieldId, change.Segment)));
                }
            }
            else
            {
                // A valueless burst gets one row with an empty field id and no values.
                rows.Add(Row(edit, described, user, Locale(edit), Guid.Empty,
                    null, null, null, null, RowId(edit.BurstId, null, null, 0)));
            }

            return rows;
        }

        /// <summary>One unit of the change, with its own id and every shared burst field.</summary>
        private EditFieldOperation Row(OutsideEdit edit, Described described, User user,
            string locale, Guid fieldId, string fieldName, string fieldType,
            string before, string after, string id)
        {
            var mark = new OutsideEditMark
            {
                BurstId = edit.BurstId,
                Source = edit.SourceName,
                Actors = ActorNames(edit),
                ValuesKnown = edit.ValuesKnown,
                SourceUnconfirmed = edit.SourceUnconfirmed,
                WithheldReason = edit.ValuesKnown ? null : edit.WithheldReason,
                FieldName = fieldName,
                FieldType = fieldType,
                Untracked = edit.Untracked
            };

            // The page row, else the item row, anchors the entry; an item with no indexed row
            // is keyed by its own id alone.
            ContractRow anchor = described.Page ?? described.Row;
            // With no anchor the descriptor is built from the edit, with version 0.
            ItemDescriptor stamped = anchor == null
                ? new ItemDescriptor
                {
                    Id = edit.ItemId.ToString(),
                    Name = described.Row?.Name ?? edit.ItemName,
                    Language = locale,
                    Version = 0
                }
                : anchor.ToWireDescriptor();

            // The store is set after choosing the anchor so both branches name one.
            stamped.Database = anchor?.StoreId ?? edit.StoreId;
            if (string.IsNullOrWhiteSpace(stamped.Language))
            {
                stamped.Language = locale;
            }

            var name = described.Row?.Name ?? edit.ItemName;
            var mainItem = stamped;
            var describedMark = mark.Describe();

            return new EditFieldOperation
            {
                Id = id,
                Type = "edit-field",
                ItemId = edit.ItemId,
                FieldId = fieldId,
                FieldName = fieldName,
                FieldType = fieldType,
                OldValue = before,
                Value = after,
                Date = edit.OccurredAtUtc == default ? DateTime.UtcNow : edit.OccurredAtUtc,
                SessionId = Guid.Empty,
                User = user,
                MainItem = mainItem,
                MainItemPath = anchor?.Place,
                Title = fieldName == null
                    ? describedMark
                    : EditHistoryLabels.ForFieldEdit(name, fieldName)
                        + " (" + describedMark.Substring(0, 1).ToLowerInvariant() + describedMark.Substring(1) + ")",

                Description = edit.Untracked ? UntrackedLabel(edit, described) : described.Row?.Place,
                RecordedTargetCoordinate = new ContentEditCoordinate(
                    new ContentItemAddress(edit.StoreId, edit.ItemId), locale, described.Row?.Version ?? 0),
                HistoryUnavailableReason = NotUndoableReason,
                ExecutionStatus = "completed",
                Outside = mark
            };
        }

        /// <summary>An item Ixrovik does not track yet, named by its type, or its resource
        /// kind when no type name resolved, and its native id.</summary>
        internal static string UntrackedLabel(OutsideEdit edit, string typeName)
        {
            // The type name wins when it resolved; otherwise the resource kind names the item.
            var kind = string.IsNullOrWhiteSpace(typeName) ? edit.ResourceKind : typeName;
            return kind + " " + edit.NativeId + " (not opened in Ixrovik yet)";
        }

        private static string UntrackedLabel(OutsideEdit edit, Described described)
        {
            return UntrackedLabel(edit, described.TypeName);
        }

        private static List<string> ActorNames(OutsideEdit edit)
        {
            // Falls back from user name to native actor to "an unknown user", with duplicates
            // removed by ordinal comparison.
            return edit.Actors
                .Select(actor => !string.IsNullOrWhiteSpace(actor.UserName)
                    ? actor.UserName
                    : !string.IsNullOrWhiteSpace(actor.NativeActor) ? actor.NativeActor : "an unknown user")
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        private static User UserOf(OutsideEdit edit)
        {
            // A single linked person is credited; otherwise the row names the source's actors.
            OutsideEditActor linked = edit.SingleLinkedPerson();
            if (linked != null)
            {
                // Name falls back to the subject id when the linked person has no user name.
                return new User { Name = linked.UserName ?? linked.SubjectId, SubjectId = linked.SubjectId };
            }

            var names = edit.Actors
                .Select(actor => !string.IsNullOrWhiteSpace(actor.UserName)
                    ? actor.UserName
                    : (actor.NativeActor ?? "an unknown user") + " in " + edit.SourceName)
                .Distinct(StringComparer.Ordinal)
                .ToList();

            return new User
            {
                Name = names.Count == 0 ? "someone in " + edit.SourceName : string.Join(", ", names)
            };
        }

        private static TriggerEventData TriggerData(OutsideEdit edit, Described described)
        {
            OutsideEditActor actor = edit.SingleLinkedPerson();
            var data = new TriggerEventData
            {
                TriggerName = "item-modified",
                CoordinateVersion = 1,
                Store = edit.StoreId,
                Language = Locale(edit),
                ItemVersion = described.Row?.Version ?? 0,
                OccurredAtUtc = edit.OccurredAtUtc == default ? DateTime.UtcNow : edit.OccurredAtUtc,
                Source = TriggerSource,
                UserId = actor?.UserName,
                ItemId = edit.ItemId,
                ItemPath = PersonReadRoute.ReadsAsPerson(edit.StoreId) ? null : described.Row?.Place
            };

            data.Metadata["itemId"] = edit.ItemId.ToString("D");
            data.Metadata[TriggerSource] = "true";
            data.Metadata["source"] = edit.SourceName;
            data.Metadata["valuesKnown"] = edit.ValuesKnown ? "true" : "false";
            // Set only when true.
            if (edit.SourceUnconfirmed)
            {
                data.Metadata["sourceUnconfirmed"] = "true";
            }

            // Zero whenever values are unknown, even if changes were sent.
            data.Metadata["fieldChangeCount"] = (edit.ValuesKnown ? edit.Changes.Count : 0).ToString();

            if (edit.TemplateId is Guid template && template != Guid.Empty)
            {
                data.Metadata["templateId"] = template.ToString();
            }

            // Untracked items stop here: no page scope or ancestors are added.
            if (edit.Untracked)
            {
                data.Metadata["untracked"] = "true";
                return data;
            }

            // The page's place is passed only when the page row is the owner itself.
            TriggerPageScope.Name(data, described.Owner,
                described.Owner != null && described.Page != null && described.Page.ItemId == described.Owner.ItemId
                    ? described.Page.Place : null);

            // The ancestor path of the item, read only where the store places content in the
            // browse tree and is not read as a person.
            try
            {
                if (TriggerPathAnchors.PlacesFollowContent(edit.StoreId)
                    && !PersonReadRoute.ReadsAsPerson(edit.StoreId))
                {
                    data.AncestorIds = ContractBrowseTree.AncestorIdsOf(edit.StoreId, edit.ItemId)?.ToList();
                }
            }
            catch (Exception)
            {
                // Non-essential enrichment must never abort the record.
            }

            return data;
        }

        /// <summary>
        /// What was read about the item; every field may stay null when reading was skipped or
        /// failed.
        /// </summary>
        private sealed class Described
        {
            public ContractRow Row;
            public ContractRow Page;
            public ContentRef Owner;
            public string TypeName;
        }
    }
}
