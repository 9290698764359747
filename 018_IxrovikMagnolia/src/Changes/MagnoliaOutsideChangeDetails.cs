using System.Text.Json;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Writes;
using Ixrovik.Users;

namespace Ixrovik.Magnolia.Changes;

/// <summary>
/// Provider-owned external change details: the one place Magnolia's vocabulary is translated into the
/// domain's. The domain never learns a workspace, a node type or a native path; it receives the neutral
/// shape here. The domain is never called: the change itself was already found and recorded, and what it
/// holds is never the value of the fields the change set. A credential reads from the item's current
/// state over its own session; without one the provider does not answer at all.
/// </summary>
internal sealed class MagnoliaOutsideChangeDetails : IOutsideChangeDetailsExtension, IContentExtension
{
    /// <summary>
    /// The mount gives reads, schema, identities, following and person links; this class keeps no
    /// state of its own.
    /// </summary>
    private readonly MagnoliaMount _mount;

    /// <summary>Creates the change details over a mount.</summary>
    /// <param name="mount">The mount whose items are described.</param>
    public MagnoliaOutsideChangeDetails(MagnoliaMount mount)
    {
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));
    }

    /// <summary>The source vocabulary this provenance uses.</summary>
    public string SourceName => "Magnolia";

    /// <summary>Describes the current item when it exists and is not conflicting.</summary>
    /// <param name="resourceKind">The resource kind to describe.</param>
    /// <param name="nativeId">The native item id to describe.</param>
    /// <returns>Neutral item facts or null when unavailable.</returns>
    public OutsideItemFacts? Describe(string resourceKind, string nativeId)
    {
        // An item whose identity is conflicting is not described, so no id is offered for it.
        if (resourceKind != MagnoliaInboundChanges.NodeKind || !NodeAddress.TryParse(nativeId, out var node) || _mount.Identities.IsConflicting(node)) return null;
        return new OutsideItemFacts(_mount.Following.IdOf(node) ?? MagnoliaItemIds.Proposed(node), _mount.Reads.DefaultLocale);
    }

    /// <summary>Resolves the teammates linked to a native actor identity.</summary>
    /// <param name="nativeActor">The native actor identity.</param>
    /// <param name="cancellationToken">The caller's token.</param>
    /// <returns>The linked-people lookup (unset when unavailable).</returns>
    public async Task<LinkedPeopleLookup> PeopleLinkedToAsync(string nativeActor, CancellationToken cancellationToken = default)
    {
        // A blank actor, or a mount with no person links, answers None rather than Unavailable.
        if (string.IsNullOrWhiteSpace(nativeActor) || _mount.PersonLinks is not { } links)
            return LinkedPeopleLookup.None;
        try
        {
            // The actor is trimmed before lookup, so surrounding whitespace does not create a
            // second identity.
            return await links.PeopleLinkedToAsync(_mount.LinkScope, nativeActor.Trim(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // One bad read of the record does not cost the reviews already found fitting.
            return LinkedPeopleLookup.Unavailable;
        }
    }

    /// <summary>Reports an item's current revision and fields under a credential.</summary>
    /// <param name="resourceKind">The resource kind being read.</param>
    /// <param name="nativeId">The native item id being read.</param>
    /// <param name="credentialActor">The credential to read as.</param>
    /// <param name="cancellationToken">The caller's token.</param>
    /// <returns>The neutral details or null when unavailable.</returns>
    public async Task<OutsideChangeDetails?> ReadAsync(string resourceKind, string nativeId, ActingSubject credentialActor, CancellationToken cancellationToken = default)
    {
        if (resourceKind != MagnoliaInboundChanges.NodeKind || !NodeAddress.TryParse(nativeId, out var node) || credentialActor is null) return null;
        // Without a person link behind the credential there is no reader, and nothing is answered.
        if (MountReader.Linked(credentialActor, _mount.PersonLinkOf(credentialActor)) is not { } reader) return null;
        var record = await _mount.Reads.FreshAsync(reader, node, cancellationToken).ConfigureAwait(false);
        // A missing record, a record without a revision, or an ordinal with no revision identity
        // all give null rather than partial details.
        if (record is null || MagnoliaItemRevision.Of(record.Record) is not { } revision ||
            MagnoliaRevisions.Of(revision.Item.Ordinal) is not { } identity)
            return null;

        var type = _mount.Reads.Types.TypeOf(record);
        var values = new List<ObservedFieldValue>();
        foreach (var field in type.Fields)
        {
            // A localized field yields one value per configured locale; an unlocalized field
            // yields one value under an empty locale.
            var locales = field.Localized ? _mount.Reads.Locales : [_mount.Reads.DefaultLocale];
            foreach (var locale in locales)
                values.Add(new ObservedFieldValue(field.Localized ? locale : "", field.Name,
                    MagnoliaPropertyChange.Spelled(MagnoliaFieldWrites.WriteOf(record.Property(field.PropertyIn(_mount.Schema, locale))))));
        }

        // The scope lists every field of the type, falling back to the field's name when it has no
        // label.
        var scope = type.Fields.Select(field => new OutsideFieldFacts(field.Name, field.FieldId, field.Label ?? field.Name, field.ConnectorKind)).ToArray();
        // The last editor is read only when the property is a JSON string; any other kind leaves
        // it null.
        var who = record.Property("mgnl:lastModifiedBy")?.Value is { ValueKind: JsonValueKind.String } by ? by.GetString() : null;
        // The item's own name and path ride along: a title field vanishes from the fields the moment the locale being
        // read has no token for it, and the notification then has nothing to say the item IS.
        return new OutsideChangeDetails(identity, who, values, scope, itemName: record.Name);
    }

    /// <summary>
    /// Answers nothing. A Magnolia revision names tokens rather than values, and there is no facility here to
    /// read an item back at an older ordinal, so the notification's field diff keeps its honest
    /// value-unavailable wording instead of being handed a guess.
    /// </summary>
    /// <param name="resourceKind">The resource kind.</param>
    /// <param name="nativeId">The native item id.</param>
    /// <param name="after">The starting revision identity.</param>
    /// <param name="upTo">The ending revision identity.</param>
    /// <param name="credentialActor">The credential for provider facilities.</param>
    /// <param name="cancellationToken">The caller's token.</param>
    /// <returns>Null because Magnolia's revisions do not carry values.</returns>
    public Task<IReadOnlyList<RevisionStep>?> ChainAsync(string resourceKind, string nativeId, RevisionIdentity after, RevisionIdentity upTo,
        ActingSubject credentialActor, CancellationToken cancellationToken = default)
    {
        // Arguments are still checked, so a null revision fails the same way as on providers that
        // do answer.
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(upTo);
        return Task.FromResult<IReadOnlyList<RevisionStep>?>(null);
    }

}
