/*
 * Reads and rewrites where comments, suggested edits and content comment tags of one page are
 * anchored, in a SQL Server database. Read and ReadTags return rows labelled with a table name.
 * Apply takes anchors that carry both an old and a new position, writes one side of each depending
 * on revert, and picks the UPDATE statement from that same table label. Each public method returns
 * an empty list or does nothing when the connection string is blank, its input is empty or
 * CommentIdentity.IsStore rejects the store. Id lists are bound as numbered parameters by
 * AddIdParameters rather than written into the SQL text.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Ixrovik.Operations;
using Ixrovik.Reviews;

namespace Ixrovik.ComponentConversion
{
    // The conversion's store access for comment, suggested-edit and comment-tag anchors.
    public class ConversionCommentStore
    {
        /// <summary>
        /// Set once by the constructor; a null, empty or whitespace value turns every public method
        /// into a no-op through HasConnectionString.
        /// </summary>
        private readonly string _connectionString;

        public ConversionCommentStore(string connectionString)
        {
            _connectionString = connectionString;
        }

        private bool HasConnectionString => !string.IsNullOrWhiteSpace(_connectionString);

        public virtual List<ConversionCommentRow> Read(string pageStore, Guid pageId, IEnumerable<Guid> itemIds)
        {
            // Empty guids are dropped and duplicates removed, so the IN list holds each real id
            // once; for example {A, Empty, A} becomes {A}.
            List<Guid> ids = (itemIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList();
            List<ConversionCommentRow> rows = new List<ConversionCommentRow>();
            // Returning before opening a connection also keeps AddIdParameters from ever producing
            // an empty IN list.
            if (!HasConnectionString || ids.Count == 0 || pageId == Guid.Empty || !CommentIdentity.IsStore(pageStore))
            {
                return rows;
            }

            // One connection serves both queries, so the returned list holds all comment rows
            // first, then all suggested-edit rows.
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                connection.Open();

                using (SqlCommand command = connection.CreateCommand())
                {
                    // @Store is compared with both MainItemStore and TargetStore, so only rows on
                    // this page whose target lies in the page's own store are read.
                    command.CommandText =
                        "SELECT Id, ItemId, FieldId, RangeStart, RangeEnd, TargetKind, TargetVersion " +
                        "FROM [Ixrovik.Comments] WHERE MainItemStore = @Store AND MainItemId = @PageId AND TargetStore = @Store AND ItemId IN (" +
                        AddIdParameters(command, ids) + ")";
                    // Parameters belong to a single command, so the page parameters must be added
                    // again for the second command below.
                    AddPage(command, pageStore, pageId);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The Table label is the value Apply later switches on to choose its
                            // UPDATE statement.
                            rows.Add(new ConversionCommentRow
                            {
                                Table = "comments",
                                Id = reader.GetGuid(0),
                                ItemId = reader.GetGuid(1),
                                FieldId = reader.IsDBNull(2) ? (Guid?)null : reader.GetGuid(2),
                                RangeStart = reader.IsDBNull(3) ? (int?)null : reader.GetInt32(3),
                                RangeEnd = reader.IsDBNull(4) ? (int?)null : reader.GetInt32(4),
                                TargetKind = reader.IsDBNull(5) ? null : reader.GetString(5),
                                TargetVersion = reader.IsDBNull(6) ? (int?)null : reader.GetInt32(6),
                            });
                        }
                    }
                }

                // This command gets its own @Id0, @Id1 and so on, because parameter names only
                // need to be unique within one command.
                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        "SELECT Id, ItemId, FieldId, ItemVersion " +
                        "FROM [Ixrovik.SuggestedEdits] WHERE MainItemStore = @Store AND MainItemId = @PageId AND TargetStore = @Store AND ItemId IN (" +
                        AddIdParameters(command, ids) + ")";
                    AddPage(command, pageStore, pageId);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // FieldId is read without a null check, and the kind is always
                            // "content"; the row's ItemVersion is carried as TargetVersion, which
                            // Apply writes back to ItemVersion.
                            rows.Add(new ConversionCommentRow
                            {
                                Table = "suggested-edits",
                                Id = reader.GetGuid(0),
                                ItemId = reader.GetGuid(1),
                                FieldId = reader.GetGuid(2),
                                TargetKind = "content",
                                TargetVersion = reader.IsDBNull(3) ? (int?)null : reader.GetInt32(3),
                            });
                        }
                    }
                }
            }

            return rows;
        }

        // Reads the content tags of the given comments whose item is one of the given items.
        public virtual List<ConversionCommentRow> ReadTags(string pageStore, IEnumerable<Guid> commentIds, IEnumerable<Guid> itemIds)
        {
            // Unlike Read, empty guids are not removed from the comment ids; only duplicates are.
            List<Guid> comments = (commentIds ?? Enumerable.Empty<Guid>()).Distinct().ToList();
            // Item ids are not part of the SQL; they filter rows in memory as they are read, so an
            // empty set ends the call early.
            HashSet<Guid> ids = new HashSet<Guid>(itemIds ?? Enumerable.Empty<Guid>());
            List<ConversionCommentRow> rows = new List<ConversionCommentRow>();
            if (!HasConnectionString || comments.Count == 0 || ids.Count == 0 || !CommentIdentity.IsStore(pageStore))
            {
                return rows;
            }

            using (SqlConnection connection = new SqlConnection(_connectionString))
            using (SqlCommand command = connection.CreateCommand())
            {
                // Only content tags are read.
                command.CommandText =
                    "SELECT CommentId, ItemId FROM [Ixrovik.CommentTags] WHERE ReferenceKind = @Kind AND Store = @Store AND CommentId IN (" +
                    AddIdParameters(command, comments) + ")";
                command.Parameters.Add("@Kind", System.Data.SqlDbType.NVarChar, 20).Value = "content";
                command.Parameters.Add("@Store", System.Data.SqlDbType.NVarChar, 450).Value = pageStore;

                connection.Open();

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A tag whose item is outside the given set is skipped; for example, with
                        // items {A, B}, a tag on item C yields no row.
                        Guid itemId = reader.GetGuid(1);
                        if (!ids.Contains(itemId))
                        {
                            continue;
                        }

                        rows.Add(new ConversionCommentRow
                        {
                            Table = "comment-tags",
                            Id = reader.GetGuid(0),
                            ItemId = itemId,
                        });
                    }
                }
            }

            return rows;
        }

        // Updates anchors in one transaction, forward uses the new mapping, revert uses the old one.
        public virtual void Apply(string pageStore, Guid pageId, IEnumerable<ConversionCommentAnchor> anchors, bool revert)
        {
            // Materialised once, so the count check and the loop enumerate the same sequence.
            List<ConversionCommentAnchor> items = (anchors ?? Enumerable.Empty<ConversionCommentAnchor>()).ToList();
            // Unlike Read, an empty pageId is not checked here; it would simply match no rows in
            // the page-scoped updates.
            if (!HasConnectionString || items.Count == 0 || !CommentIdentity.IsStore(pageStore))
            {
                return;
            }

            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                connection.Open();

                // All updates commit together; if any statement throws, Commit is never reached
                // and disposing the transaction rolls back the earlier updates.
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    foreach (ConversionCommentAnchor anchor in items)
                    {
                        // Forward writes the New values and revert writes the Old ones; for
                        // example, an anchor moved from item A to item B is written as B forward
                        // and as A on revert.
                        Guid targetItem = revert ? anchor.OldItemId : anchor.NewItemId;
                        Guid? targetField = revert ? anchor.OldFieldId : anchor.NewFieldId;
                        int? targetStart = revert ? anchor.OldRangeStart : anchor.NewRangeStart;
                        int? targetEnd = revert ? anchor.OldRangeEnd : anchor.NewRangeEnd;
                        string targetKind = revert ? anchor.OldTargetKind : anchor.NewTargetKind;
                        int? targetVersion = revert ? anchor.OldTargetVersion : anchor.NewTargetVersion;

                        using (SqlCommand command = connection.CreateCommand())
                        {
                            // Every command on this connection must be enlisted in the open
                            // transaction, or SqlClient refuses to execute it.
                            command.Transaction = transaction;

                            switch (anchor.Table)
                            {
                                case "comments":
                                    // COALESCE keeps the stored kind and version when the anchor
                                    // gives null, while FieldId and the range are overwritten even
                                    // with NULL.
                                    command.CommandText =
                                        "UPDATE [Ixrovik.Comments] SET ItemId = @ItemId, FieldId = @FieldId, RangeStart = @RangeStart, RangeEnd = @RangeEnd, " +
                                        "TargetKind = COALESCE(@TargetKind, TargetKind), TargetVersion = COALESCE(@TargetVersion, TargetVersion) " +
                                        "WHERE Id = @Id AND MainItemStore = @Store AND MainItemId = @PageId";
                                    command.Parameters.AddWithValue("@FieldId", (object)targetField ?? DBNull.Value);
                                    command.Parameters.AddWithValue("@RangeStart", (object)targetStart ?? DBNull.Value);
                                    command.Parameters.AddWithValue("@RangeEnd", (object)targetEnd ?? DBNull.Value);
                                    command.Parameters.Add("@TargetKind", System.Data.SqlDbType.NVarChar, 20).Value = (object)targetKind ?? DBNull.Value;
                                    command.Parameters.Add("@TargetVersion", System.Data.SqlDbType.Int).Value = (object)targetVersion ?? DBNull.Value;
                                    AddPage(command, pageStore, pageId);
                                    break;

                                case "suggested-edits":
                                    // A suggested edit needs a field id, so an anchor without one is skipped.
                                    if (!targetField.HasValue)
                                    {
                                        // This continue skips to the next anchor, and the using
                                        // block still disposes the unused command.
                                        continue;
                                    }

                                    command.CommandText =
                                        "UPDATE [Ixrovik.SuggestedEdits] SET ItemId = @ItemId, FieldId = @FieldId, ItemVersion = COALESCE(@TargetVersion, ItemVersion) " +
                                        "WHERE Id = @Id AND MainItemStore = @Store AND MainItemId = @PageId";
                                    command.Parameters.AddWithValue("@FieldId", targetField.Value);
                                    command.Parameters.Add("@TargetVersion", System.Data.SqlDbType.Int).Value = (object)targetVersion ?? DBNull.Value;
                                    AddPage(command, pageStore, pageId);
                                    break;

                                case "comment-tags":
                                    // Moves a content tag of the comment from its previous item to its target item,
                                    // unless the target item already carries a tag for the same comment.
                                    Guid fromItemId = revert ? anchor.NewItemId : anchor.OldItemId;
                                    // The source item is the opposite side of the target: forward
                                    // moves the tag from Old to New, revert from New to Old. When
                                    // the target item is already tagged, NOT EXISTS makes the
                                    // update match zero rows, so the tag stays where it was and no
                                    // duplicate appears. This statement is scoped by store, not by
                                    // page.
                                    command.CommandText =
                                        "UPDATE [Ixrovik.CommentTags] SET ItemId = @ItemId WHERE CommentId = @Id AND ReferenceKind = @Kind AND Store = @Store AND ItemId = @FromItemId " +
                                        "AND NOT EXISTS (SELECT 1 FROM [Ixrovik.CommentTags] WHERE CommentId = @Id AND ReferenceKind = @Kind AND Store = @Store AND ItemId = @ItemId)";
                                    command.Parameters.AddWithValue("@FromItemId", fromItemId);
                                    command.Parameters.Add("@Kind", System.Data.SqlDbType.NVarChar, 20).Value = "content";
                                    command.Parameters.Add("@Store", System.Data.SqlDbType.NVarChar, 450).Value = pageStore;
                                    break;

                                default:
                                    // Rows labelled with any other table name are skipped without
                                    // a statement.
                                    continue;
                            }

                            // @Id and @ItemId are used by all three statements, so they are added
                            // once, after the switch.
                            command.Parameters.AddWithValue("@Id", anchor.Id);
                            command.Parameters.AddWithValue("@ItemId", targetItem);
                            // The affected row count is not checked; an anchor that matches no row
                            // is not an error.
                            command.ExecuteNonQuery();
                        }
                    }

                    // Reached only if every statement above ran without throwing.
                    transaction.Commit();
                }
            }
        }

        private static void AddPage(SqlCommand command, string pageStore, Guid pageId)
        {
            command.Parameters.Add("@Store", System.Data.SqlDbType.NVarChar, 450).Value = pageStore;
            command.Parameters.AddWithValue("@PageId", pageId);
        }

        private static string AddIdParameters(SqlCommand command, IList<Guid> ids)
        {
            List<string> names = new List<string>(ids.Count);
            for (int i = 0; i < ids.Count; i++)
            {
                string name = "@Id" + i;
                command.Parameters.AddWithValue(name, ids[i]);
                names.Add(name);
            }
            return string.Join(", ", names);
        }
    }
}
