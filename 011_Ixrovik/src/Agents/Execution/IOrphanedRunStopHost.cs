using System;
using System.Threading.Tasks;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// The editor-host persistence surface OrphanedRunStop needs: the row load, the
/// try-lease repository seam, awaiting-response status, the stop-marker
/// persistence, and the stopped-status transition. Implemented by the editor OrphanedRunStopper.
///
/// One seam rather than several finer ones on purpose: every member is a different
/// table hit, and splitting buys nothing but surface.
/// </summary>
public interface IOrphanedRunStopHost
{
    /// <summary>Both flags in one roundtrip, deterministically ordered.</summary>
    Task<PersistedRunState> LoadAsync(Guid agentId);

    /// <summary>
    /// Acquires the agent's execution lease through the repository seam — not
    /// reimplemented in the host, whose production implementation delegates to
    /// that same seam and whose test fake overrides it.
    /// </summary>
    Task<IDisposable?> TryAcquireLeaseAsync(Guid agentId);

    /// <summary>
    /// Close-vs-resume decision for the RestartPending branch, asked only after
    /// the lease is held. A reject-executed-work hold awaits a response exactly
    /// like a user prompt does, so a genuine prompt OR this means resume.
    /// </summary>
    Task<bool> HasExecutedToolCallsAwaitingResponseAsync(Guid agentId);

    /// <summary>
    /// Appends the marker the user was about to see.
    /// </summary>
    Task PersistStopMarkerAsync(Guid agentId, string content);

    /// <summary>The shared Stopped transition: releases the lease, disposes the CTS.</summary>
    Task MarkStoppedAsync(Guid agentId, bool close);
}
