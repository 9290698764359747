using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Content;

/// <summary>
/// One editor request's reading conduct: the acting person's principal with one
/// person store view under it (the ADR 0019 composition order).
///
/// Owned by request chrome. A component receives its answer through
/// <see cref="PersonReadRoute.Enter"/>; it never asks for a store. There is exactly
/// one scope per request; a store without a person view answers
/// <see cref="TreatedAnswer"/> with <see cref="HasView"/> false.
/// </summary>
public sealed class PersonReadScope : IAsyncDisposable
{
    /// <summary>
    /// Null when the person store did not open or was never configured; every use goes through
    /// null-conditional access so the scope still answers reads.
    /// </summary>
    private readonly PersonContentView? _view;
    private readonly ConcurrentDictionary<string, string> _refusals =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Memoised per store id for the request; a store with no person faces caches null, so later
    /// lookups for it return null without retrying the view.
    /// </summary>
    private readonly ConcurrentDictionary<string, ContentBackend> _own =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Used as a set; the byte value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _answersFrom =
        new(StringComparer.Ordinal);
    private int _disposed;
    private int _ownerReleased;

    // One owner lease plus one per in-flight request. The principal is disposed
    // only when the last closes, so a host that closes the request unconditionally
    // can never dispose a resolver still serving an in-flight read on the request.
    private int _leases = 1;

    internal PersonReadScope(
        ActingSubject person,
        PersonContentView? view,
        string? unavailable,
        bool routes)
    {
        Person = person;
        _view = view;
        Unavailable = unavailable;
        Routes = routes;
    }

    /// <summary>The acting person the scope reads as.</summary>
    public ActingSubject Person { get; }

    /// <summary>
    /// True when the person store backs this request. Otherwise reads answer
    /// <see cref="TreatedAnswer"/> and nothing else changes.
    /// </summary>
    public bool HasView => _view is not null;

    /// <summary>
    /// True when deployment configuration makes person backends participate:
    /// <see cref="HasView"/> with no <see cref="Unavailable"/> reason. The rendering
    /// host reads this separately, so the absence of a store content root reports
    /// as absence and only the broken-store reason reports as a failure.
    /// </summary>
    public bool Routes { get; }

    /// <summary>True once the request closed and the principal was disposed.</summary>
    public bool IsReleased => Volatile.Read(ref _disposed) != 0;

    /// <summary>
    /// Why the person store could not open, or null when it opened or was never
    /// configured. A present store must never come back as absence.
    /// </summary>
    public string? Unavailable { get; }

    /// <summary>
    /// Declared refusals leaving the request: the reason codes, ordered by store
    /// identity. Empty when reading is unblocked. The refusal is declared once,
    /// here, never discovered as a write failure.
    /// </summary>
    public IReadOnlyList<string> Refusals => RefusalsOf(_ => true);

    /// <summary>
    /// The refusals that concern this request's content answers: the answering
    /// stores' refusals when some read ran through the request, otherwise all
    /// declared refusals. Stores that never answered anything of this request do
    /// not report this request's content answers unblocked.
    /// </summary>
    internal IReadOnlyList<string> NamedRefusals =>
        _answersFrom.IsEmpty ? Refusals : RefusalsOf(_answersFrom.ContainsKey);

    /// <summary>
    /// Ordinal ordering by store id keeps the reported refusal list stable regardless of the order
    /// stores refused or answered.
    /// </summary>
    internal IReadOnlyList<string> RefusalsOf(Func<string, bool> concerns)
    {
        return _refusals
            .Where(pair => concerns(pair.Key))
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => pair.Value)
            .ToArray();
    }

    /// <summary>
    /// Records which stores answered a read through the request, so the answer
    /// freshness contract can compute the unblocked set from them.
    /// </summary>
    internal void AnswersFrom(IEnumerable<string> storeIds)
    {
        // A null sequence records nothing, and blank ids are skipped so they can never narrow the
        // concerned set.
        foreach (string storeId in storeIds ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(storeId))
                _answersFrom.TryAdd(storeId, 0);
        }
    }

    /// <summary>Records one store that answered a read through the request.</summary>
    internal void AnswersFrom(string storeId) => AnswersFrom(new[] { storeId });

    /// <summary>
    /// Enters this scope for code that reads content, ending at the synchronous
    /// boundary (OpenXml's), where re-entrant reads simply fall through.
    /// </summary>
    public IDisposable Enter() => PersonReadRoute.Enter(this);

    /// <summary>
    /// The person-composed wrap of one registered backend, memoised for the request.
    /// Person views of distinct store content roots have no ancestor descent among
    /// themselves (the composition order rejects it), so wrapping one never changes
    /// the unblocked topology of another.
    /// </summary>
    internal ContentBackend OwnBackendOf(ContentBackend registered)
        => _own.GetOrAdd(registered.StoreId, _ =>
        {
            // Runs inside GetOrAdd, so under a race the factory may run more than once; only one
            // result is kept for the store id.
            PersonStoreFaces? faces = _view?.FacesOf(registered.StoreId);
            return faces is null
                ? null!
                : PersonReadRoute.Compose(
                    registered,
                    faces,
                    Person,
                    PersonReadRoute.ProjectionWriteRefusal(registered.StoreId, Person));
        });

    /// <summary>The rebased read-only faces a store reads its subtree through.</summary>
    internal PersonStoreFaces? FacesOf(string storeId) => _view?.FacesOf(storeId);

    /// <summary>
    /// First refusal per store wins; a later reason for the same store is ignored.
    /// </summary>
    internal void Refuse(string storeId, string reason) => _refusals.TryAdd(storeId, reason);

    /// <summary>
    /// Takes one lease — the owner's or a request's — unless the principal was
    /// already disposed, deciding under the same CAS Release decides under, so a
    /// racing close cannot both refuse and dispose. Any lease keeps the principal
    /// alive until its release.
    /// </summary>
    internal bool TryLease()
    {
        // Retry loop instead of Interlocked.Increment: incrementing blindly could lift a count
        // already at zero back to one and revive a disposed principal.
        while (true)
        {
            int observed = Volatile.Read(ref _leases);
            // Zero or below means the last lease closed and the view is disposed or being
            // disposed, so no new lease may start.
            if (observed <= 0)
                return false;
            if (Interlocked.CompareExchange(ref _leases, observed + 1, observed)
                == observed)
                return true;
        }
    }

    /// <summary>
    /// Releases one lease and disposes the principal when it was the last one. Only
    /// the decrement that reaches zero flips the released flag, so an unbalanced
    /// extra release after the principal is gone neither disposes twice nor flags
    /// the request.
    /// </summary>
    internal ValueTask ReleaseLeaseAsync()
    {
        // Any nonzero result, including a negative count from an extra release, returns without
        // disposing; only the exact step to zero disposes.
        if (Interlocked.Decrement(ref _leases) != 0)
            return default;
        // Flagged before disposal starts so IsReleased is already true while the view's dispose is
        // still running.
        Interlocked.Exchange(ref _disposed, 1);
        return _view is null ? default : _view.DisposeAsync();
    }

    /// <summary>
    /// Releases the owner's lease, exactly once. Whatever in-flight requests still
    /// hold keep the principal alive until their own release, so the host may close
    /// the request the moment its response is produced.
    /// </summary>
    public ValueTask DisposeAsync()
        => Interlocked.Exchange(ref _ownerReleased, 1) == 0
            ? ReleaseLeaseAsync()
            : default;
}
