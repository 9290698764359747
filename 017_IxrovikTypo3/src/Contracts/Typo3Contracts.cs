using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Canvas;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// One tree's view of the store before anything flushed: the items this round put, the rows it
/// learned are absent, and the rows it learned do not exist. Every read asks here first, so the
/// tree answers itself without another conversation. The session holds only what THIS round
/// learned, and it never outlives the round.
/// </summary>
internal sealed class Typo3ReadSession
{
    /// <summary>Every item this round put, by id.</summary>
    public ConcurrentDictionary<Guid, Typo3Item> Items { get; } = new();

    /// <summary>(id, language) pairs the connector said are not there.</summary>
    public ConcurrentDictionary<(Guid, int), byte> Missing { get; } = new();

    /// <summary>Ids the connector said it does not know at all.</summary>
    public ConcurrentDictionary<Guid, byte> Unknown { get; } = new();

    /// <summary>The web-mount roots, once a recycler or search has asked for them.</summary>
    public IReadOnlyList<Guid>? WebMounts { get; set; }

    /// <summary>Record an answered coordinate. Families merge: placements and localizations name
    /// the same row twice, once per view, and each view is allowed to be the richer one. A
    /// coordinate this round put always wins over one remembered from an earlier round.</summary>
    public Typo3Item Put(Guid id, RecordAddress address, Typo3ItemKind kind, CoordinateAnswer coordinate)
    {
        // A fresh answer for this language overrides an earlier "missing" note for the same pair,
        // so a later IsMissing check stops reporting it absent.
        Missing.TryRemove((id, coordinate.Language), out _);
        // AddOrUpdate may run the factory or the merge more than once under contention; both only
        // build values, so a repeat just discards the loser. A new item lists the answer's
        // languages, or only its own language when none are given.
        return Items.AddOrUpdate(id,
            _ => new Typo3Item(id, address, kind, coordinate.Languages ?? [coordinate.Language],
                new Dictionary<int, CoordinateAnswer> { [coordinate.Language] = coordinate }),
            (_, held) => held.With(coordinate));
    }

    /// <summary>Forget everything about one id. Used when a put failed and the thing may be gone.</summary>
    public void Forget(Guid id)
    {
        Items.TryRemove(id, out _);
        Unknown.TryRemove(id, out _);
        // The key list is copied first so removals do not run while the key enumeration is still
        // being walked.
        foreach (var key in Missing.Keys.Where(key => key.Item1 == id).ToArray())
            Missing.TryRemove(key, out _);
    }

    /// <summary>The item known this round, without asking.</summary>
    public Typo3Item? Find(Guid id) => Items.TryGetValue(id, out var item) ? item : null;

    /// <summary>True when this round learned the id is unknown, or that it is not in the language.</summary>
    public bool IsMissing(Guid id, int language) => Unknown.ContainsKey(id) || Missing.ContainsKey((id, language));
}

/// <summary>
/// The marker resolver for TYPO3. A <c>{{typo3:record:…}}</c> marker names a record address, so
/// resolving it means checking that the address parses, that its table is in the schema, and
/// that the address is not conflicting, then taking the known id or the one derived from it.
///
/// It is a <see cref="IRenderedMarkerExtension"/> for the same reason the metadata and alias
/// contracts are: the marker is ordinary provider output in a vocabulary this provider owns, and
/// the Canvas reads it without naming TYPO3.
/// </summary>
internal sealed class Typo3RenderedMarkers : IRenderedMarkerExtension
{
    private readonly Typo3StoreReads _reads;

    private static readonly IReadOnlyCollection<string> Vocabulary = ["typo3"];

    public Typo3RenderedMarkers(Typo3StoreReads reads)
    {
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
    }

    public IReadOnlyCollection<string> Vocabularies => Vocabulary;

    public Guid? ItemOf(string vocabulary, string entityKind, string entityKey)
    {
        // Both checks are ordinal and case-sensitive, so "TYPO3" or "Record" do not match.
        if (!string.Equals(vocabulary, "typo3", StringComparison.Ordinal)) return null;
        if (!string.Equals(entityKind, "record", StringComparison.Ordinal)) return null;
        // Whitespace around the key is tolerated; a null key, an unparseable address or a table
        // the schema lacks all yield null rather than throwing.
        if (!RecordAddress.TryParse(entityKey?.Trim(), out var address) || _reads.Schema.Table(address.Table) is null) return null;

        // A conflicting address resolves to nothing even when an id is known, so the Canvas never
        // binds a marker to an ambiguous record. Otherwise a known id wins over a derived one.
        return _reads.Identities.IsConflicting(address) ? null : _reads.Identities.Known(address) ?? _reads.IdOf(address);
    }
}
