using System;
using System.Collections.Generic;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;

namespace Ixrovik.Typo3.Changes;

// Follows TYPO3's change log: every entry on a shown record forgets that record's cached read (a structural page change forgets every reader), and outside changes are announced once each.
internal sealed class Typo3ChangeFollowing
{
    readonly Typo3Mount _mount;
    readonly AnnouncedChanges<string> _announced;

    public Typo3ChangeFollowing(Typo3Mount mount)
    {
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));
        _announced = new AnnouncedChanges<string>(mount.Time);
    }

    // Returns the number of notifications delivered. Entries without a valid table and uid, or on a record this surface does not show, are skipped.
    public int Follow(IReadOnlyList<ChangeEntry> entries, bool announce)
    {
        ArgumentNullException.ThrowIfNull(entries);
        int delivered = 0;
        foreach (ChangeEntry entry in entries)
        {
            if (!RecordAddress.IsTable(entry.Table) || !RecordAddress.IsUid(entry.Uid))
                continue;
            var address = RecordAddress.Of(entry.Table, entry.Uid);
            // Records with a conflicting identity, or not shown, have no id and are skipped; they
            // are neither forgotten nor announced.
            if (IdOf(address) is not { } id)
                continue;
            // A structural change to a page can alter what every reader sees, so all readers are
            // forgotten instead of a single id.
            if (entry.Table == "pages" && entry.Structural)
                _mount.Reads.ForgetReaders(_ => true);
            else
                _mount.Reads.Forget([id]);
            // Cache resets happen for every entry, but a notice goes out only when asked for,
            // never for "state" entries or this mount's own echoes, and only once per event id.
            // TryAnnounce runs last so that skipped entries do not use up their event id.
            if (announce && entry.Action != "state" && !IsEcho(entry) && !string.IsNullOrEmpty(entry.Event) && _announced.TryAnnounce(entry.Event))
            {
                _mount.Changes.Notify(ChangeNotice.Outside(_mount.StoreId, id, KindOf(entry.Action), _mount.Changes.BackendId));
                delivered++;
            }
        }
        return delivered;
    }

    // An entry whose mutation token names a write of this mount's own is an echo, not an outside change.
    public bool IsEcho(ChangeEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // A token that is missing or not a Guid means the entry is treated as an outside change.
        return entry.Mutation is { Length: > 0 } token && Guid.TryParse(token, out Guid id) && _mount.WritePath.IsOwn(id);
    }

    // The block identifier a record is reachable under, or null where its identity conflicts with another record's.
    public Guid? IdOf(RecordAddress address)
    {
        if (_mount.Identities.IsConflicting(address))
            return null;
        return _mount.Reads.IdOf(address);
    }

    // Maps a TYPO3 log action to the change kind that is reported.
    internal static ContentChangeKind KindOf(string action) =>
        action switch
        {
            "created" or "restored" => ContentChangeKind.Created,
            "deleted" => ContentChangeKind.Deleted,
            "moved" => ContentChangeKind.Moved,
            "published" => ContentChangeKind.Published,
            _ => ContentChangeKind.Saved
        };
}
