using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Ixrovik.Content;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Writes;
using Ixrovik.Users;

namespace Ixrovik.Typo3.Changes;

/// <summary>
/// The TYPO3 provider's "what did this change from the outside, and who is behind it": it
/// names what a notice says from this schema, reads one record against the provider's own
/// installation, and counts a backend account's linked people.
/// </summary>
internal sealed class Typo3OutsideChangeDetails : IOutsideChangeDetailsExtension
{
    private readonly Typo3Mount _mount;

    public Typo3OutsideChangeDetails(Typo3Mount mount) =>
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));

    /// <summary>The source's name.</summary>
    public string SourceName => "TYPO3";

    public OutsideItemFacts? Describe(string resourceKind, string nativeId)
    {
        // Conflicting identities are not described, matching how Logged and Changes skip them.
        if (resourceKind != Typo3InboundChanges.RecordKind ||
            !RecordAddress.TryParse(nativeId, out var address) ||
            _mount.Identities.IsConflicting(address))
        {
            return null;
        }

        return new OutsideItemFacts(_mount.Reads.IdOf(address), _mount.Reads.DefaultLocale);
    }

    /// <summary>
    /// The people an actor text names as a backend user. An actor that names no account
    /// reads no one.
    /// </summary>
    public async Task<LinkedPeopleLookup> PeopleLinkedToAsync(
        string nativeActor,
        CancellationToken cancellationToken = default)
    {
        // The actor is trimmed before both the check and the lookup, so " 12 " and "12" name the
        // same account.
        if (!Typo3LinkScope.IsBackendUser(nativeActor?.Trim()) || _mount.PersonLinks is not { } links)
        {
            return LinkedPeopleLookup.None;
        }

        try
        {
            return await links.PeopleLinkedToAsync(_mount.LinkScope, nativeActor!.Trim(), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed read is a failed count — never a confident zero.
            return LinkedPeopleLookup.Unavailable;
        }
    }

    /// <summary>
    /// The provider's read of the driving change: every language the record has, read by the
    /// asking person's linked backend account. Nothing is answered when the person cannot be
    /// linked or the record cannot be read.
    /// </summary>
    public async Task<OutsideChangeDetails?> ReadAsync(
        string resourceKind,
        string nativeId,
        ActingSubject credentialActor,
        CancellationToken cancellationToken = default)
    {
        if (resourceKind != Typo3InboundChanges.RecordKind ||
            !RecordAddress.TryParse(nativeId, out var address) ||
            credentialActor is null)
        {
            return null;
        }

        // Reading runs under the person's own linked backend account. With no link the whole read
        // returns null, so nothing is read without an account.
        var reader = MountReader.Linked(credentialActor, _mount.PersonLinkOf(credentialActor));
        if (reader is null)
        {
            // The person has no backend account in this installation.
            return null;
        }

        var reads = _mount.Reads;
        var id = reads.IdOf(address);
        // A record with no parseable revision token counts as unreadable, so details are never
        // returned without a revision.
        var item = await reads.FreshAsync(reader, id, language: 0, cancellationToken).ConfigureAwait(false);
        if (item is null ||
            Typo3Revisions.Of(item.Any.Token) is not { } observed)
        {
            return null;
        }

        var values = new List<ObservedFieldValue>();
        var type = reads.Types.TypeOf(item.Any.Table, item.Any.Type);
        foreach (var language in reads.Schema.Languages)
        {
            // Only languages the record has are read. A translation that fails to read is skipped
            // instead of failing the whole answer.
            if (!item.Has(language.Id))
            {
                continue;
            }

            // Language 0 comes from the fresh item already read; each other language costs one
            // more read.
            var coordinate = language.Id == 0
                ? item.Coordinate(0)
                : (await reads.ItemAsync(reader, id, language.Id, cancellationToken).ConfigureAwait(false))
                    ?.Coordinate(language.Id);
            if (coordinate is null)
            {
                continue;
            }

            foreach (var field in type.Fields)
            {
                values.Add(new ObservedFieldValue(
                    language.Locale,
                    field.Name,
                    Typo3FieldProjection.FieldOf(coordinate, field, reads, includeNative: false, includeOrigin: false, storedOrder: false)
                        .CanonicalValue));
            }
        }

        // Field facts are built from the type's fields, not the observed values, so a field is
        // listed even when no language yielded a value.
        var fields = type.Fields
            .Select(field => new OutsideFieldFacts(
                field.Name,
                field.FieldId,
                field.Schema.Label ?? field.Name,
                type.Key))
            .ToArray();

        return new OutsideChangeDetails(
            observed,
            null,
            values,
            fields,
            new Typo3ContentBrowse(reads, reader).DisplayNameOf(item, 0));
    }

    /// <summary>
    /// Nothing — a TYPO3 record has no separate revision chain this would read.
    /// </summary>
    public Task<IReadOnlyList<RevisionStep>?> ChainAsync(
        string resourceKind,
        string nativeId,
        RevisionIdentity after,
        RevisionIdentity upTo,
        ActingSubject credentialActor,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(upTo);
        return Task.FromResult<IReadOnlyList<RevisionStep>?>(null);
    }
}
