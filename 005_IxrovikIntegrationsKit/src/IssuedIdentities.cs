using System.Collections.Concurrent;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// One store's per-instance, process-lived life with the issued identities (<see cref="IssuedIdBindings"/>):
/// each address's store-minted id, the address of each id, and the bindings provably clashing with theirs.
/// </summary>
/// <typeparam name="TAddress">the instance's own address of an item (a path, a reference, a native GUID, a `.dat` file).</typeparam>
/// <remarks>Each instance keeps its own identities, because an identity is minted *and surfaced* by one instance and an instance
/// never surfaces another's identities. Process-lived, not persisted: the bindings are durable in the store, so a fresh process
/// re-reads them rather than re-minting them.</remarks>
public sealed class IssuedIdentities<TAddress> where TAddress : class
{
    private readonly string _storeId;
    private readonly IssuedIdBindings _bindings;
    private readonly Func<TAddress, Guid> _propose;
    private readonly Func<TAddress, byte> _kindOf;
    private readonly Func<string, TAddress?> _parse;
    private readonly Func<Guid, TAddress?> _unbound;
    private readonly ConcurrentDictionary<Guid, TAddress> _byId = new();
    /// <summary>
    /// Spellings compare ordinally, so two addresses whose ToString differs only by case are
    /// distinct keys and can carry distinct identities.
    /// </summary>
    private readonly ConcurrentDictionary<string, Guid> _byAddress = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, IssuedIdentityConflict<TAddress>> _conflicts = new(StringComparer.Ordinal);

    /// <param name="storeId">this store's identity, on every binding it ever claims.</param>
    /// <param name="propose">the instance's proposal for an address.</param>
    /// <param name="kindOf">the resource kind an address names (a "document", a "media", a "template", …).</param>
    /// <param name="parse">an address from its <c>NativeId</c> spelling; null for an entry of another kind (ignored, not crashed on).</param>
    /// <param name="unbound">the address of an id with no binding in the store, or null when there is none.</param>
    public IssuedIdentities(string storeId, IIssuedIdRows rows, Func<TAddress, Guid> propose, Func<TAddress, byte> kindOf, Func<string, TAddress?> parse, Func<Guid, TAddress?>? unbound = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        _storeId = storeId;
        _bindings = new(rows ?? throw new ArgumentNullException(nameof(rows)));
        _propose = propose ?? throw new ArgumentNullException(nameof(propose));
        _kindOf = kindOf ?? throw new ArgumentNullException(nameof(kindOf));
        _parse = parse ?? throw new ArgumentNullException(nameof(parse));
        // With no unbound lookup given, an id the store has no binding for resolves to nothing
        // rather than failing.
        _unbound = unbound ?? (_ => null);
    }

    /// <summary>the clashes learned since the last <see cref="ForgetConflicts"/> (process-lived, derived knowledge).</summary>
    public IReadOnlyCollection<IssuedIdentityConflict<TAddress>> Conflicts => [.. _conflicts.Values];

    /// <summary>the identity <paramref name="address"/> already carries if one is known, without a store round trip.</summary>
    public Guid? Known(TAddress address) => _byAddress.TryGetValue(Spell(address), out var id) ? id : null;

    /// <summary>the address <paramref name="id"/> already names if one is known, without a store round trip.</summary>
    public TAddress? Known(Guid id) => _byId.TryGetValue(id, out var address) ? address : null;

    /// <summary>whether <paramref name="address"/> is involved in a clash this process has learned of and not forgotten since.</summary>
    public bool IsConflicting(TAddress address) => _conflicts.ContainsKey(Spell(address));

    /// <summary>forgets the clashes learned so far (the synchroniser's to call after a reconciliation, whose prerequisite re-read
    /// re-derives what is still clashing now).</summary>
    public void ForgetConflicts() => _conflicts.Clear();

    /// <summary>binds every address the caller may reference memorably, minting only for the uninvolved and clashing with no one, and
    /// answers the identity of every address it now knows one for.</summary>
    /// <remarks>An address already involved in a clash this process has learned of and not forgotten since is answered
    /// without being offered again: offering it once more clashes again (<see cref="IssuedIdentityConflict{TAddress}"/> names
    /// this shape: the proposal lost at an address already bound), so a memorable spelling stays unavailable under the
    /// clashing identity until the synchroniser reconciles it, and a re-offer only rediscovers that. <see cref="ForgetConflicts"/>
    /// is the synchroniser's to call after a reconciliation, whose prerequisite re-read re-derives what is still clashing now.</remarks>
    public async Task<IReadOnlyDictionary<TAddress, Guid>> BindAsync(IReadOnlyCollection<TAddress> addresses, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(addresses);
        var answer = new Dictionary<TAddress, Guid>();
        var proposals = new List<IssuedId>();

        // Duplicates are dropped so one address is never proposed twice in a single store round
        // trip.
        foreach (var address in addresses.Distinct())
        {
            // A known identity answers from memory and skips the store; the cache is only filled
            // from what the store bound or reported holding.
            if (Known(address) is { } known)
            {
                answer[address] = known;
                continue;
            }
            // A clashing address is neither answered nor proposed, so it is absent from the result
            // until ForgetConflicts clears it.
            if (IsConflicting(address))
                continue;
            proposals.Add(new(_storeId, _propose(address), _kindOf(address), Spell(address)));
        }
        // When every address was known or clashing, no store call is made at all.
        if (proposals.Count == 0)
            return answer;

        var outcome = await _bindings.BindAsync(proposals, cancellationToken).ConfigureAwait(false);
        foreach (var held in outcome.Bound)
        {
            // The address is taken back from the bound NativeId, not from the proposal, so the
            // answer is keyed by what the store actually holds; an entry this instance cannot
            // parse is skipped.
            if (_parse(held.NativeId) is not { } declared) continue;
            Remember(held.ItemId, declared);
            answer[declared] = held.ItemId;
        }
        foreach (var clash in outcome.Conflicts)
        {
            if (_parse(clash.Proposed.NativeId) is not { } declared) continue;
            // A repeated clash on the same spelling overwrites the earlier one, keeping only the
            // latest proposal and holder.
            _conflicts[Spell(declared)] = new(declared, clash.Proposed.ItemId, clash.Holder?.NativeId);
            // The holder's binding is cached as well, so a later lookup of the holder's address
            // needs no round trip; a holder of another kind is not cached.
            if (clash.Holder is { } holder && _parse(holder.NativeId) is { } held)
                Remember(holder.ItemId, held);
        }
        return answer;
    }

    /// <summary>the address of every id <paramref name="ids"/> holds in this store, learning what the store knows that this process
    /// has not seen; <paramref name="otherKind"/> hands over each binding the store holds that this instance does not read as its own kind.</summary>
    public async Task<IReadOnlyDictionary<Guid, TAddress>> ResolveAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken, Action<IssuedId>? otherKind = null)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var answer = new Dictionary<Guid, TAddress>();
        var unknown = new List<Guid>();

        // Guid.Empty is never looked up, and duplicates collapse so each id is asked for once.
        foreach (var id in ids.Where(id => id != Guid.Empty).Distinct())
        {
            if (Known(id) is { } known)
                answer[id] = known;
            else
                unknown.Add(id);
        }
        if (unknown.Count == 0)
            return answer;

        var read = await _bindings.ResolveAsync(_storeId, unknown, cancellationToken).ConfigureAwait(false);
        foreach (var id in unknown)
        {
            if (read.TryGetValue(id, out var held))
            {
                // A binding this instance cannot parse is not cached and not answered; it only
                // reaches the otherKind callback, if one was given.
                if (_parse(held.NativeId) is not { } address)
                    otherKind?.Invoke(held);
                else
                {
                    Remember(id, address);
                    answer[id] = address;
                }
                continue;
            }
            // not bound in the store: the address the instance itself knows for the id, when there is one.
            if (_unbound(id) is { } removed)
                answer[id] = removed;
        }
        return answer;
    }

    /// <summary>the spelling of an address: one per address in this instance, so the store's `(store, native_id)` uniqueness
    /// identifies the address too.</summary>
    private static string Spell(TAddress address) => address.ToString() ?? throw new ArgumentException("An address spells itself.", nameof(address));

    /// <summary>
    /// Both directions are written together so Known(address) and Known(id) stay inverses; a
    /// rebinding overwrites rather than removes the old reverse entry.
    /// </summary>
    private void Remember(Guid id, TAddress address)
    {
        _byId[id] = address;
        _byAddress[Spell(address)] = id;
    }
}

/// <summary>a clash the identity arbitration has surfaced: <paramref name="Proposed"/> lost at <paramref name="Address"/> because
/// the address is already bound to <paramref name="HolderNativeId"/>, under an identity the instance did not read: the data
/// was authored independently and shares nothing with that identity.</summary>
public sealed record IssuedIdentityConflict<TAddress>(TAddress Address, Guid Proposed, string? HolderNativeId) where TAddress : class;
