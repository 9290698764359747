/*
 * Answers outside-change questions for one Contentful store. Item facts, people lookups and
 * current-state reads pass straight to the store's item provider, while revision chains are
 * computed locally from the two revision identities.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Webhooks;
using Ixrovik.Extensions.Changes;
using Ixrovik.Users;

namespace Ixrovik.Contentful.Contracts;

// The outside-change detail surface for a Contentful store: item facts, change detail and the
// people lookup through the store's provider, and revision chains.
internal sealed class ContentfulOutsideChangeDetails : IOutsideChangeDetailsExtension, IContentExtension
{
    private readonly string _storeId;
    private readonly ContentfulItemProvider _provider;

    public ContentfulOutsideChangeDetails(string storeId, ContentfulItemProvider provider)
    {
        // A blank store id is refused, so StoreId always names the store these details serve.
        if (string.IsNullOrWhiteSpace(storeId))
            throw new ArgumentException("The details belong to one named store.", nameof(storeId));
        _storeId = storeId;
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    public string StoreId => _storeId;
    public string SourceName => "Contentful";

    public OutsideItemFacts Describe(string resourceKind, string nativeId)
        => _provider.DescribeOutside(resourceKind, nativeId);

    public Task<LinkedPeopleLookup> PeopleLinkedToAsync(string nativeActor, CancellationToken cancellationToken = default)
        => _provider.PeopleLinkedToAsync(nativeActor, cancellationToken);

    /// <summary>
    /// The task from FetchCurrentAsync is handed back unchanged; the ! operator affects only
    /// compile-time nullability.
    /// </summary>
    public Task<OutsideChangeDetails> ReadAsync(string resourceKind, string nativeId,
        ActingSubject credentialActor, CancellationToken cancellationToken = default)
        => _provider.FetchCurrentAsync(credentialActor, resourceKind, nativeId, cancellationToken)!;

    /// <summary>
    /// No provider call or credential is used here. The chain is built synchronously from after and
    /// upTo and wrapped in a completed task, so the resource kind, native id, actor and token play
    /// no part.
    /// </summary>
    public Task<IReadOnlyList<RevisionStep>> ChainAsync(string resourceKind, string nativeId,
        RevisionIdentity after, RevisionIdentity upTo, ActingSubject credentialActor,
        CancellationToken cancellationToken = default)
        => Task.FromResult(ContentfulRevisions.Chain(after, upTo));
}
