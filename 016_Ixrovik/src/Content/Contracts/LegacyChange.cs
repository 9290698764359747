using System.Collections.ObjectModel;

namespace Ixrovik.Content.Contracts;

/// <summary>
/// A change an item store recorded while serving a connected site's writes, taken as a replay item in one
/// direction: forward, or undoing what the operation did.
/// </summary>
public sealed class LegacyChange
{
    /// <summary>The expectation of a direction that puts back what is gone (a delete's or a version removal's undo).</summary>
    public static RevisionToken AbsentTarget { get; } =
        RevisionToken.From("ixrovik:legacy:absent-target");

    /// <summary>The expectation of a target that names its item alone, with no version to quote a revision of.</summary>
    public static RevisionToken VersionlessTarget { get; } =
        RevisionToken.From("ixrovik:legacy:versionless-target");

    /// <summary>The operations a recorded change may be the record of.</summary>
    public static IReadOnlyList<ContentOperation> Replayable { get; } = new List<ContentOperation>
    {
        ContentOperation.Save,
        ContentOperation.Rename,
        ContentOperation.Move,
        ContentOperation.MoveWithNewName,
        ContentOperation.Delete,
        ContentOperation.AddVersion,
        ContentOperation.RemoveVersion,
        ContentOperation.ChangeType,
        ContentOperation.Copy,
        ContentOperation.Import
    }.AsReadOnly();

    /// <summary>Creates a recorded change, checking that every fact it carries belongs to its operation.</summary>
    public LegacyChange(ContentOperation operation, ContentRef target, RevisionToken expectedRevision, ReplayDirection direction, IEnumerable<LegacyFieldChange>? fields = null, string? previousName = null, string? newName = null, IEnumerable<Guid>? items = null, IReadOnlyDictionary<Guid, Guid>? previousParents = null, Guid? newParent = null, int? newPosition = null, string? archive = null, int? addedVersion = null, string? previousTypeKey = null, string? newTypeKey = null, IEnumerable<Guid>? createdItems = null, bool permanent = false, IEnumerable<ContentRootBackup>? rootBackups = null)
    {
        if (!Enum.IsDefined(operation))
        {
            throw new ArgumentOutOfRangeException(nameof(operation));
        }
        // Enum.IsDefined runs first, so an undefined value and a defined but non-replayable one
        // throw with different messages.
        if (!Replayable.Contains(operation))
        {
            throw new ArgumentOutOfRangeException(nameof(operation),
                "A schema 1 row replays one of the shapes LegacyChange.Replayable lists; no other row kind was ever written.");
        }
        if (!Enum.IsDefined(direction))
        {
            throw new ArgumentOutOfRangeException(nameof(direction));
        }
        Target = target ?? throw new ArgumentNullException(nameof(target));
        // A target without a version is allowed only for a downward delete, copy or import.
        if (target.IsMoving && !AcceptsItemTarget(operation, direction))
        {
            throw new ArgumentException(
                "A replay names the exact coordinate the row was written at; only a direction that writes the whole item (LegacyChange.AcceptsItemTarget) may name its item without a version.",
                nameof(target));
        }
        ExpectedRevision = expectedRevision ?? throw new ArgumentNullException(nameof(expectedRevision));
        Operation = operation;
        Direction = direction;

        // The sequence is read once into a list, so a lazy source is enumerated a single time.
        var fieldList = fields?.ToList() ?? new List<LegacyFieldChange>();
        if (fieldList.Any(change => change == null))
        {
            throw new ArgumentException("A recorded field change cannot be null.", nameof(fields));
        }
        Fields = fieldList.AsReadOnly();
        PreviousName = previousName;
        NewName = newName;

        // The two checks make AbsentTarget and a downward delete or version removal require each
        // other.
        var writesOntoAbsent = WritesOntoAbsentTarget(operation, direction);
        if (ExpectedRevision.Equals(AbsentTarget) && !writesOntoAbsent)
        {
            throw new ArgumentException(
                "AbsentTarget is the expectation of a direction that puts back what is gone (a delete's or a version removal's undo) only.",
                nameof(expectedRevision));
        }
        if (writesOntoAbsent && !ExpectedRevision.Equals(AbsentTarget))
        {
            throw new ArgumentException(
                "A delete's or a version removal's undo writes onto an absent coordinate; its expectation is AbsentTarget.",
                nameof(expectedRevision));
        }
        // A versionless target that writes onto an absent coordinate takes AbsentTarget, not
        // VersionlessTarget, so the two sentinels never overlap.
        var versionless = target.IsMoving && !writesOntoAbsent;
        if (ExpectedRevision.Equals(VersionlessTarget) && !versionless)
        {
            throw new ArgumentException(
                "VersionlessTarget is the expectation of taking away what a row made when the target names its item alone (no version to quote a revision of); it is refused everywhere else.",
                nameof(expectedRevision));
        }
        // With the checks above, each expectation is exactly one of AbsentTarget,
        // VersionlessTarget or a real revision for the coordinate.
        if (versionless && !ExpectedRevision.Equals(VersionlessTarget))
        {
            throw new ArgumentException(
                "A target that names its item alone holds no version to quote a revision of; its expectation is VersionlessTarget.",
                nameof(expectedRevision));
        }

        var itemList = items?.ToList();
        // An empty items sequence is treated the same as null and falls back to the target's item
        // alone.
        var namesItems = itemList != null && itemList.Count > 0;
        if (namesItems)
        {
            if (itemList![0] != target.ItemId)
            {
                throw new ArgumentException("A several-item row names its target's item first.", nameof(items));
            }
            if (itemList.Any(item => item == Guid.Empty) || itemList.Distinct().Count() != itemList.Count)
            {
                throw new ArgumentException("A several-item row names each item once, by a real identity.", nameof(items));
            }
            // A single named item is allowed for any operation; only a list longer than one is
            // limited to move and delete.
            if (itemList.Count > 1)
            {
                Only(operation, nameof(items), ContentOperation.Move, ContentOperation.Delete);
            }
        }
        // Items always holds at least the target's item, and that item comes first.
        Items = (namesItems ? itemList! : new List<Guid> { target.ItemId }).AsReadOnly();

        // Copied so that later changes to the caller's dictionary cannot reach the record.
        var parents = previousParents != null
            ? previousParents.ToDictionary(pair => pair.Key, pair => pair.Value)
            : new Dictionary<Guid, Guid>();
        if (parents.Count > 0)
        {
            Only(operation, nameof(previousParents), ContentOperation.Move, ContentOperation.MoveWithNewName);
            // Checked against Items, so a previous parent may be recorded only for an item this
            // row names.
            if (parents.Any(pair => !Items.Contains(pair.Key) || pair.Value == Guid.Empty))
            {
                throw new ArgumentException("A recorded parent names one of the row's items and a real parent identity.",
                    nameof(previousParents));
            }
        }
        PreviousParents = new ReadOnlyDictionary<Guid, Guid>(parents);

        if (newParent != null)
        {
            Only(operation, nameof(newParent), ContentOperation.Move, ContentOperation.MoveWithNewName);
            if (newParent.Value == Guid.Empty)
            {
                throw new ArgumentException("A recorded destination is a real parent identity.", nameof(newParent));
            }
        }
        NewParent = newParent;

        if (newPosition != null)
        {
            Only(operation, nameof(newPosition), ContentOperation.Move);
            if (newPosition.Value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(newPosition));
            }
        }
        NewPosition = newPosition;

        if (archive != null)
        {
            Only(operation, nameof(archive), ContentOperation.Delete, ContentOperation.RemoveVersion);
            if (archive.Trim().Length == 0)
            {
                throw new ArgumentException("An archive is the bytes the store captured, or null.", nameof(archive));
            }
        }
        Archive = archive;

        if (addedVersion != null)
        {
            Only(operation, nameof(addedVersion), ContentOperation.AddVersion);
            if (addedVersion.Value <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(addedVersion));
            }
        }
        AddedVersion = addedVersion;

        if (previousTypeKey != null || newTypeKey != null)
        {
            // When both type keys are given, the error names previousTypeKey; each key may be null
            // on its own.
            Only(operation, previousTypeKey != null ? nameof(previousTypeKey) : nameof(newTypeKey),
                ContentOperation.ChangeType);
            if ((previousTypeKey != null && previousTypeKey.Trim().Length == 0)
                || (newTypeKey != null && newTypeKey.Trim().Length == 0))
            {
                throw new ArgumentException("A recorded type is the store's own key, or null.", nameof(previousTypeKey));
            }
        }
        PreviousTypeKey = previousTypeKey;
        NewTypeKey = newTypeKey;

        // Unlike Items, created items are not padded with the target; an empty list means the row
        // made nothing.
        var created = createdItems?.ToList() ?? new List<Guid>();
        if (created.Count > 0)
        {
            Only(operation, nameof(createdItems), ContentOperation.Copy, ContentOperation.Import);
            if (created.Any(item => item == Guid.Empty) || created.Distinct().Count() != created.Count)
            {
                throw new ArgumentException("A row names each item it made once, by a real identity.", nameof(createdItems));
            }
            // Checked after the distinctness test, so a list with an empty identity or a duplicate
            // is refused before its first entry is compared.
            if (created[0] != target.ItemId)
            {
                throw new ArgumentException("A row that made items names the first one it made as its target.",
                    nameof(createdItems));
            }
        }
        CreatedItems = created.AsReadOnly();

        if (permanent)
        {
            Only(operation, nameof(permanent), ContentOperation.Delete);
        }
        Permanent = permanent;

        // Placed after all single-fact checks so the operation test in Only has already run on
        // previousParents.
        if (operation == ContentOperation.MoveWithNewName && parents.Count > 0
            && (parents.Count != 1 || !parents.ContainsKey(target.ItemId)))
        {
            throw new ArgumentException("A move with a new name records the target's own previous parent only.",
                nameof(previousParents));
        }

        var backups = rootBackups?.ToList() ?? new List<ContentRootBackup>();
        if (backups.Count > 0)
        {
            Only(operation, nameof(rootBackups), ContentOperation.Delete);
            // Only a downward delete may carry backups; an upward delete with backups is refused.
            if (direction != ReplayDirection.Undo)
            {
                throw new ArgumentException(
                    "Root backups are what a delete's undo puts back; no other direction reads them.", nameof(rootBackups));
            }
            if (archive != null)
            {
                throw new ArgumentException("A row keeps an archive or root backups, never both.", nameof(rootBackups));
            }
            if (backups.Any(backup => backup == null))
            {
                throw new ArgumentException("A root backup cannot be null.", nameof(rootBackups));
            }
            if (backups[0].Item.ItemId != target.ItemId)
            {
                throw new ArgumentException("A row's root backups name its target's item first.", nameof(rootBackups));
            }
            // Store identities compare ordinally, so ones that differ only in case are refused.
            if (backups.Any(backup => !string.Equals(backup.Item.StoreId, target.StoreId, StringComparison.Ordinal)))
            {
                throw new ArgumentException("Every root backup belongs to the target's store.", nameof(rootBackups));
            }
            // Distinctness is by item identity alone, even across otherwise different backups.
            if (backups.Select(backup => backup.Item.ItemId).Distinct().Count() != backups.Count)
            {
                throw new ArgumentException("A row backs each item up once.", nameof(rootBackups));
            }
        }
        RootBackups = backups.AsReadOnly();
    }

    /// <summary>True where the direction puts back what the operation took away: a delete's or a version removal's undo.</summary>
    public static bool WritesOntoAbsentTarget(ContentOperation operation, ReplayDirection direction)
    {
        // Downward means undo: it puts back what a delete or a version removal took away.
        return direction == ReplayDirection.Undo
               && (operation == ContentOperation.Delete || operation == ContentOperation.RemoveVersion);
    }

    /// <summary>True where the direction writes the whole item, so the target may name its item without a version.</summary>
    public static bool AcceptsItemTarget(ContentOperation operation, ReplayDirection direction)
    {
        return direction == ReplayDirection.Undo
               && (operation == ContentOperation.Delete || operation == ContentOperation.Copy
                   || operation == ContentOperation.Import);
    }

    /// <summary>True where the target names a version, not its item alone.</summary>
    public bool NamesVersion => !Target.IsMoving;

    /// <summary>
    /// Throws when a fact is supplied for an operation outside the given shapes; the fact name
    /// serves as both message text and parameter name.
    /// </summary>
    private static void Only(ContentOperation operation, string fact, params ContentOperation[] shapes)
    {
        if (Array.IndexOf(shapes, operation) < 0)
        {
            throw new ArgumentException($"A {operation} row records no {fact}.", fact);
        }
    }

    /// <summary>The operation this entry is the record of; one of <see cref="Replayable"/>.</summary>
    public ContentOperation Operation { get; }

    /// <summary>The item (and, where the operation is version-specific, the version and language) the operation acted on.</summary>
    public ContentRef Target { get; }

    /// <summary>The revision the target is expected to hold before the replay writes.</summary>
    public RevisionToken ExpectedRevision { get; }

    /// <summary>Which way the change is taken as a replay item.</summary>
    public ReplayDirection Direction { get; }

    /// <summary>The field changes recorded, in recorded order; empty where none were recorded.</summary>
    public IReadOnlyList<LegacyFieldChange> Fields { get; }

    /// <summary>The item's name before the change, where the operation recorded one.</summary>
    public string? PreviousName { get; }

    /// <summary>The item's name after the change, where the operation recorded one.</summary>
    public string? NewName { get; }

    /// <summary>
    /// The items the operation acted on together, the target's item first; only the target's item where no others were named.
    /// </summary>
    public IReadOnlyList<Guid> Items { get; }

    /// <summary>Where the operation was a move: each moved item's parent before it.</summary>
    public IReadOnlyDictionary<Guid, Guid> PreviousParents { get; }

    /// <summary>Where the operation was a move: the destination parent.</summary>
    public Guid? NewParent { get; }

    /// <summary>Where the operation was a move: the zero-based destination sibling position, or null where none was recorded.</summary>
    public int? NewPosition { get; }

    /// <summary>Where the operation deleted an item or removed a version, the bytes the store captured; otherwise null.</summary>
    public string? Archive { get; }

    /// <summary>Where the operation added a version, the number of the new version; otherwise null.</summary>
    public int? AddedVersion { get; }

    /// <summary>Where the operation changed the item's type, the type the item had before.</summary>
    public string? PreviousTypeKey { get; }

    /// <summary>Where the operation changed the item's type, the type the item has after.</summary>
    public string? NewTypeKey { get; }

    /// <summary>Where the operation created items — a copy or an import — the items it made, the target's item first; empty otherwise.</summary>
    public IReadOnlyList<Guid> CreatedItems { get; }

    /// <summary>True where a delete was permanent.</summary>
    public bool Permanent { get; }

    /// <summary>Backups of the items a delete removed, the target's item first, each item once; empty otherwise.</summary>
    public IReadOnlyList<ContentRootBackup> RootBackups { get; }
}
