/*
 * Immutable records that describe subtree entries, deleted entries with their backups, what
 * stopped a deletion, and the combined deletion result.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Contentful.Cma;
using Ixrovik.Content;

namespace Ixrovik.Contentful;

/// <summary>
/// OwnedBlock defaults to false when it is not passed.
/// </summary>
internal sealed record ContentfulSubtreeEntry(Guid ItemId, string EntryId, string Name, int Depth, int Order, CmaEntry Pair, bool OwnedBlock = false);

/// <summary>
/// Unlike a subtree entry, this record keeps a backup and an undo notice in place of the CMA entry.
/// </summary>
internal sealed record ContentfulDeletedEntry(Guid ItemId, string EntryId, string Name, int Depth, int Order, ContentRootBackup Backup, string UndoNotice, bool OwnedBlock = false);

internal sealed record ContentfulSubtreeStop(ContentfulSubtreeStopKind Kind, Guid EntryItemId, string EntryName, string Reason, string? UnpublishedRevision, Exception Error);

/// <summary>
/// Stop and SweepFailure may be null. Planned is a count kept apart from the Deleted list.
/// </summary>
internal sealed record ContentfulSubtreeDeletion(IReadOnlyList<ContentfulDeletedEntry> Deleted, int Planned, IReadOnlyList<string> NotDeleted, ContentfulSubtreeStop? Stop, IReadOnlyList<string> Orphans, string? SweepFailure, ContentfulSubtreeCoverage Coverage, IReadOnlyList<string> KeptBlocks);
