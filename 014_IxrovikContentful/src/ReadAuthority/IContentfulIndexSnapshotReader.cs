using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Contentful.Reader;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>A lease on one mount's index snapshot, held for as long as a caller reads it.</summary>
public interface IContentfulIndexSnapshotLease : System.IAsyncDisposable
{
    /// <summary>
    /// Valid only until the lease is disposed; callers must not keep it afterwards.
    /// </summary>
    ContentfulSpaceSnapshot Snapshot { get; }
    ContentfulMountIdentity Mount { get; }
}

public interface IContentfulIndexSnapshotReader
{
    /// <summary>
    /// Null means no snapshot could be acquired for the mount, so callers must handle that case.
    /// </summary>
    ValueTask<IContentfulIndexSnapshotLease?> TryAcquireAsync(ContentfulMountIdentity mount, CancellationToken cancellationToken = default);
}
