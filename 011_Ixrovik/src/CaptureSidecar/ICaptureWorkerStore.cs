using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.CaptureSidecar;

/// <summary>
/// Durable capture-worker registry. A worker is an enrolled identity, not a
/// socket: instances connect, drain and reconnect under it and are distinguished
/// by their per-connection session identity in the claim lease.
/// </summary>
public interface ICaptureWorkerStore
{
    /// <summary>
    /// Workers are looked up by key hash; the raw key is not passed here.
    /// </summary>
    Task<CaptureWorker> FindByKeyHashAsync(byte[] keyHash, CancellationToken cancellationToken);

    /// <summary>
    /// Registers a worker; name, key hash and creation facts stay immutable afterwards.
    /// </summary>
    Task<CaptureWorker> AddAsync(
        string name,
        byte[] keyHash,
        string createdBy,
        IReadOnlyList<string> capabilities,
        CancellationToken cancellationToken);

    /// <summary>
    /// Lists every enrolled worker.
    /// </summary>
    Task<IReadOnlyList<CaptureWorker>> ListAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Returns false when the worker cannot be revoked.
    /// </summary>
    Task<bool> RevokeAsync(Guid workerId, CancellationToken cancellationToken);

    /// <summary>
    /// Control-plane exception to write-once identity evidence: an administrator may
    /// change governed container state owned by an existing worker. Name, key and
    /// creation facts remain immutable.
    /// </summary>
    Task<bool> SetUpdatePolicyAsync(Guid workerId, string policy, CancellationToken cancellationToken);
}
