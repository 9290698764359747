/*
 * Encodes and decodes the short marked notes that let a structural change be reversed: the
 * previous parent for a move, the previous name for a rename, the backups for a deletion, and the
 * item id for a creation or restore. Each note is a fixed prefix followed by its data. Each
 * TryRead method accepts only its own prefix and returns false on other notes, on null and on
 * malformed data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Ixrovik.Content;

namespace Ixrovik.Contentful.Contracts;

// This provider writes a marked private note: the settings are gone once the write commits, but
// removing a move, a name, a deletion or the page's creation needs them back.
internal static class ContentfulStructuralPayload
{
    private const string MovePrefix = "move:";
    private const string RenamePrefix = "rename:";
    private const string DeletePrefix = "delete:";
    private const string CreatePrefix = "create:";
    /// <summary>
    /// This prefix does not begin with "delete:" because its seventh character is a hyphen. A
    /// subtree note therefore never passes TryReadDeletion, and a single deletion note never passes
    /// the subtree check.
    /// </summary>
    private const string DeleteSubtreePrefix = "delete-subtree:";
    private const string RestoredPrefix = "restored:";

    /// <summary>
    /// Guids use the "N" form, 32 hex digits without hyphens, the only form the matching
    /// TryParseExact accepts.
    /// </summary>
    public static string ForMove(Guid previousParentId) => MovePrefix + previousParentId.ToString("N");

    // This provider writes the page creation's private note.
    public static string ForCreation(Guid createdItemId) => CreatePrefix + createdItemId.ToString("N");

    public static bool TryReadCreation(string? payload, out Guid createdItemId)
    {
        createdItemId = Guid.Empty;
        return payload is not null && payload.StartsWith(CreatePrefix, StringComparison.Ordinal)
            && Guid.TryParseExact(payload[CreatePrefix.Length..], "N", out createdItemId);
    }

    /// <summary>
    /// Base64 keeps any characters of the name intact after the prefix; for example "Home" becomes
    /// "rename:SG9tZQ==". A null name is written as empty, and TryReadRename then answers false.
    /// </summary>
    public static string ForRename(string previousName)
        => RenamePrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(previousName ?? string.Empty));

    public static string ForDeletion(ContentRootBackup backup)
        => DeletePrefix + JsonConvert.SerializeObject(backup);

    // One preview backup is the familiar deletion record; several say the whole shape.
    public static string ForDeletions(IReadOnlyList<ContentRootBackup> backups)
    {
        if (backups is not { Count: > 0 })
            throw new ArgumentException("A deletion names what it deleted.", nameof(backups));
        // A single backup uses the plain deletion form, so readers of single deletion notes still
        // accept it, and TryReadDeletions reads both forms.
        return backups.Count == 1
            ? ForDeletion(backups[0])
            : DeleteSubtreePrefix + JsonConvert.SerializeObject(backups);
    }

    public static bool TryReadDeletions(
        string? payload, out IReadOnlyList<ContentRootBackup> backups)
    {
        backups = [];
        if (payload is null) return false;
        // The subtree form is tried first. Anything else falls through to the single-deletion
        // reader and comes back as a one-element list.
        if (payload.StartsWith(DeleteSubtreePrefix, StringComparison.Ordinal))
        {
            try
            {
                var many = JsonConvert.DeserializeObject<List<ContentRootBackup>>(
                    payload[DeleteSubtreePrefix.Length..]);
                // An empty list or any null element fails the whole read.
                if (many is not { Count: > 0 } || many.Any(b => b is null)) return false;
                backups = many;
                return true;
            }
            catch (Exception) { return false; }
        }
        if (!TryReadDeletion(payload, out var one)) return false;
        backups = [one!];
        return true;
    }

    // This provider writes the page undo's private note.
    public static string ForRestore(Guid restoredItemId) => RestoredPrefix + restoredItemId.ToString("N");

    public static bool TryReadRestore(string? payload, out Guid restoredItemId)
    {
        restoredItemId = Guid.Empty;
        return payload is not null && payload.StartsWith(RestoredPrefix, StringComparison.Ordinal)
            && Guid.TryParseExact(payload[RestoredPrefix.Length..], "N", out restoredItemId);
    }

    public static bool TryReadMove(string? payload, out Guid previousParentId)
    {
        previousParentId = Guid.Empty;
        return payload is not null && payload.StartsWith(MovePrefix, StringComparison.Ordinal)
            && Guid.TryParseExact(payload[MovePrefix.Length..], "N", out previousParentId);
    }

    public static bool TryReadRename(string? payload, out string previousName)
    {
        previousName = string.Empty;
        if (payload is null || !payload.StartsWith(RenamePrefix, StringComparison.Ordinal)) return false;
        try
        {
            previousName = Encoding.UTF8.GetString(
                Convert.FromBase64String(payload[RenamePrefix.Length..]));
            // An empty decoded name counts as unreadable, so a rename note cannot restore an empty
            // name.
            return previousName.Length > 0;
        }
        catch (FormatException) { return false; }
    }

    public static bool TryReadDeletion(string? payload, out ContentRootBackup? backup)
    {
        backup = null;
        if (payload is null || !payload.StartsWith(DeletePrefix, StringComparison.Ordinal)) return false;
        try
        {
            backup = JsonConvert.DeserializeObject<ContentRootBackup>(
                payload[DeletePrefix.Length..]);
            // JSON null after the prefix deserializes to null and reads as false.
            return backup is not null;
        }
        catch (Exception) { return false; }
    }
}
