using System;
using System.Collections.Generic;
using System.Threading;

namespace Ixrovik.Settings;

/// <summary>
/// Ambient context for a write that flows through the typed agent-settings endpoint.
/// <para>
/// The typed endpoint handlers are the only callers that set it. It carries the declared area, aggregate id, and
/// a collector that accumulates the fingerprints of every record the write emitted; the settings event adapters
/// read it to decide whether an emitted record belongs to a typed write and must be suppressed.
/// </para>
/// <para>
/// Keying suppression off this ambient context — rather than off "whether the caller created a unit of work" — is
/// what closes the shared-unit-of-work hole: a component that borrows an open unit of work can write and emit in
/// the middle of a typed write, and that record would otherwise pass under the typed write's fingerprint set with
/// no <c>mutationId</c>.
/// </para>
/// </summary>
public sealed class TypedWriteScope : IDisposable
{
    /// <summary>
    /// AsyncLocal flows into awaited continuations and child tasks, but a write made inside a child
    /// flow does not change the parent's value.
    /// </summary>
    private static readonly AsyncLocal<TypedWriteScope?> Current = new();

    private readonly TypedWriteScope? _parent;
    private readonly object _sync = new();
    private readonly List<string> _fingerprints = new();
    private bool _disposed;

    private TypedWriteScope(TypedWriteScope? parent, string area, Guid aggregateId)
    {
        _parent = parent;
        Area = area;
        AggregateId = aggregateId;
    }

    /// <summary>The authored area the typed write declared.</summary>
    public string Area { get; }

    /// <summary>The aggregate the typed write declared.</summary>
    public Guid AggregateId { get; }

    /// <summary>The innermost open scope on this async flow, or <c>null</c> when no typed write is in flight.</summary>
    public static TypedWriteScope? Active => Current.Value;

    /// <summary>True when this async flow is inside a typed agent-settings write.</summary>
    public static bool IsActive => Current.Value is not null;

    /// <summary>Enters a scope, which becomes reachable through <see cref="Active"/> until disposed.</summary>
    public static TypedWriteScope Enter(string area, Guid aggregateId)
    {
        // The new scope links to whatever is current, which forms a stack. A null area is stored
        // as empty.
        TypedWriteScope scope = new(Current.Value, area ?? string.Empty, aggregateId);
        Current.Value = scope;
        return scope;
    }

    /// <summary>Records a fingerprint into the outermost scope, so nested scopes share one collector.</summary>
    public static void RecordEmittedFingerprint(string fingerprint)
    {
        TypedWriteScope? scope = Current.Value;
        // Outside a typed write, and for empty fingerprints, nothing is recorded and nothing is
        // thrown.
        if (scope is null || string.IsNullOrEmpty(fingerprint))
        {
            return;
        }

        // This walks to the root, so every nested scope feeds one list and a snapshot taken from
        // any level sees the same fingerprints.
        TypedWriteScope collector = scope;
        while (collector._parent is not null)
        {
            collector = collector._parent;
        }

        // The lock is needed because flows forked from the scope share the root instance and can
        // record at the same time.
        lock (collector._sync)
        {
            collector._fingerprints.Add(fingerprint);
        }
    }

    /// <summary>The fingerprints recorded so far, in emission order. Safe to call before disposal.</summary>
    public IReadOnlyList<string> SnapshotFingerprints()
    {
        TypedWriteScope collector = this;
        while (collector._parent is not null)
        {
            collector = collector._parent;
        }

        lock (collector._sync)
        {
            return new List<string>(collector._fingerprints);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Marked before the pop, so a second Dispose is a no-op even if this scope was never
        // current.
        _disposed = true;

        // Pop by identity: scopes nest on one async flow, so the one being disposed is not necessarily the
        // innermost — but it should be, since the endpoint holds the only reference and disposes in LIFO order.
        if (ReferenceEquals(Current.Value, this))
        {
            // If this scope is not current, the current value is left as it is.
            Current.Value = _parent;
        }
    }
}
