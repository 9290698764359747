using System.Collections.Concurrent;

using Ixrovik.Integrations.Kit;
using Ixrovik.Magnolia.Protocol;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// Matches Magnolia's individual parts to issued ids through binding, and part ids back to their part address.
/// </summary>
internal sealed class MagnoliaPartIdentities
{
    // upper bound for the in-memory caches of noted parts and ids known not to be parts; a full cache is cleared.
    internal const int UnboundCapacity = 4096;

    /// <summary>
    /// Native ids longer than this are not bound and get no entry in the answer.
    /// </summary>
    private const int MaxNativeIdLength = 128;
    /// <summary>
    /// Kind tag written with part bindings; rows of any other kind are never read back as parts.
    /// </summary>
    private const byte PartKind = 4;

    private readonly string _storeId;
    private readonly IssuedIdBindings _bindings;
    private readonly IssuedIdentities<NodeAddress> _nodes;
    private readonly ConcurrentDictionary<Guid, PartAddress> _parts = new();
    private readonly ConcurrentDictionary<Guid, byte> _boundParts = new();
    private readonly ConcurrentDictionary<Guid, PartAddress> _noted = new();
    private readonly ConcurrentDictionary<Guid, byte> _notParts = new();

    public MagnoliaPartIdentities(string storeId, IIssuedIdRows rows, IssuedIdentities<NodeAddress> nodes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        _storeId = storeId;
        _bindings = new IssuedIdBindings(rows ?? throw new ArgumentNullException(nameof(rows)));
        _nodes = nodes ?? throw new ArgumentNullException(nameof(nodes));
    }

    /// <summary>
    /// The part behind <paramref name="id"/> if already known — bound, resolved, remembered or noted.
    /// </summary>
    public PartAddress? KnownPart(Guid id)
    {
        // Bound or resolved parts are checked before noted ones, so a memory-only note never
        // shadows a binding.
        if (_parts.TryGetValue(id, out var part) || _noted.TryGetValue(id, out part))
        {
            return part;
        }

        return null;
    }

    /// <summary>
    /// Notes a part in memory only, without binding it, and returns its id.
    /// </summary>
    public Guid NotePart(PartAddress part)
    {
        ArgumentNullException.ThrowIfNull(part);
        var id = MagnoliaItemIds.Part(part);
        // An id already bound needs no note, which also keeps the noted cache from growing with
        // bound parts.
        if (_parts.ContainsKey(id))
        {
            return id;
        }

        // Reaching the bound clears every noted part at once; callers must tolerate a noted id
        // becoming unknown.
        if (_noted.Count >= UnboundCapacity)
        {
            _noted.Clear();
        }

        _noted.TryAdd(id, part);
        return id;
    }

    /// <summary>
    /// Reserves issued ids for the given parts and remembers the bindings.
    /// </summary>
    public async Task<IReadOnlyDictionary<PartAddress, Guid>> BindPartsAsync(
        IReadOnlyCollection<PartAddress> parts,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(parts);
        var answer = new Dictionary<PartAddress, Guid>();
        var claims = new List<IssuedId>();
        foreach (var part in parts.Distinct())
        {
            var native = ((object)part).ToString()!;
            if (native.Length > MaxNativeIdLength)
            {
                continue;
            }

            var id = MagnoliaItemIds.Part(part);
            // Only ids confirmed bound skip the store; parts merely noted or resolved still get a
            // claim.
            if (_boundParts.ContainsKey(id))
            {
                answer[part] = id;
                continue;
            }

            claims.Add(new IssuedId(_storeId, id, PartKind, native));
        }

        if (claims.Count == 0)
        {
            return answer;
        }

        IssuedIdBindingResult result = await _bindings.BindAsync(claims, cancellationToken).ConfigureAwait(false);
        // Only rows that come back bound, with a parsable native id, enter the answer; parts whose
        // claim was not bound are left out.
        foreach (var row in result.Bound)
        {
            if (PartAddress.TryParse(row.NativeId, out var part))
            {
                _parts[row.ItemId] = part;
                _boundParts[row.ItemId] = 0;
                answer[part] = row.ItemId;
            }
        }

        return answer;
    }

    /// <summary>
    /// Learns the part behind an issued id row read elsewhere.
    /// </summary>
    public void Remember(IssuedId row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.Kind != PartKind || !PartAddress.TryParse(row.NativeId, out var part))
        {
            return;
        }

        _parts[row.ItemId] = part;
        _boundParts[row.ItemId] = 0;
    }

    public async Task<PartAddress?> ResolvePartAsync(Guid id, CancellationToken cancellationToken)
    {
        if (KnownPart(id) is { } known)
        {
            return known;
        }

        // Empty ids, ids known as nodes and ids already found not to be parts are answered without
        // a store lookup.
        if (id == Guid.Empty || _nodes.Known(id) is not null || _notParts.ContainsKey(id))
        {
            return null;
        }

        var rows = await _bindings.ResolveAsync(_storeId, new[] { id }, cancellationToken).ConfigureAwait(false);
        if (rows.TryGetValue(id, out var row) && row.Kind == PartKind && PartAddress.TryParse(row.NativeId, out var part))
        {
            _parts[id] = part;
            _boundParts[id] = 0;
            return part;
        }

        // Negative results are cached with the same bound and full clear, so a cleared id is
        // looked up again later.
        if (_notParts.Count >= UnboundCapacity)
        {
            _notParts.Clear();
        }

        _notParts[id] = 0;
        return null;
    }
}
