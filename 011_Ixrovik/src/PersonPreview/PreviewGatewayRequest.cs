using Ixrovik.Content.Contracts;

namespace Ixrovik.PersonPreview;

/// <summary>
/// The raw request facts an adapter hands to <see cref="PreviewGatewayService.OpenReview"/> and
/// <see cref="PreviewGatewayService.Serve"/>. The port derives every domain fact from these
/// itself, because the areas that must agree (target parsing, presolutions, the read lease) live in
/// the port and in the contract the extension receives — not in any adapter, which may differ in
/// assembly, deployment, and dependency object identity.
/// </summary>
/// <remarks>
/// <see cref="Target"/> is the request target exactly as connected — starting with the
/// <c>/ixrovik/preview/</c> prefix the handler was wired under, query included — so a vendor
/// extension sees one host the same way in every adapter and test harness. Facts the port cannot
/// derive itself are injected through small delegates and references passed straight into
/// the contract unchanged.
///
/// Every read the method or a vendor extension performs may be coordinated through
/// <see cref="EnterRead"/>: a hosted deployment installs the Editor request coordination there.
/// An in-process caller owns no coordinator and leaves the delegate unset.
/// </remarks>
public sealed class PreviewGatewayRequest
{
    public PreviewGatewayRequest(
        string target,
        string method,
        Func<string, string> header,
        string contentType,
        string sourceAddress,
        Func<int, CancellationToken, Task<byte[]>> readBody,
        IContentStores stores,
        Action<Exception, string, Guid> readFailed,
        Func<string, string> storeIdOf = null,
        Func<IDisposable> enterRead = null )
    {
        // A null target becomes empty, which parsing then refuses instead of throwing here.
        Target = target ?? string.Empty;
        // Method, header reader, body reader and failure sink are required; the content type,
        // source address and stores may be null, and the last two delegates are optional.
        Method = method ?? throw new ArgumentNullException( nameof( method ) );
        Header = header ?? throw new ArgumentNullException( nameof( header ) );
        ContentType = contentType;
        SourceAddress = sourceAddress;
        ReadBody = readBody ?? throw new ArgumentNullException( nameof( readBody ) );
        Stores = stores;
        ReadFailed = readFailed ?? throw new ArgumentNullException( nameof( readFailed ) );
        StoreIdOf = storeIdOf;
        EnterRead = enterRead;
    }

    /// <summary>The raw request target, starting with the handler's prefix.</summary>
    internal string Target { get; }

    /// <summary>
    /// The request method exactly as the adapter passed it.
    /// </summary>
    internal string Method { get; }

    /// <summary>The one header reader every request read and credential presolve flows through.</summary>
    internal Func<string, string> Header { get; }

    /// <summary>
    /// The Content-Type the adapter reported; null when it had none.
    /// </summary>
    internal string ContentType { get; }

    /// <summary>
    /// The caller's address as the adapter reported it; it is not derived from the target.
    /// </summary>
    internal string SourceAddress { get; }

    /// <summary>
    /// Reads the body with a caller-supplied bound. A caller without an async stream (a unit
    /// harness) supplies its own delegate directly.
    /// </summary>
    internal Func<int, CancellationToken, Task<byte[]>> ReadBody { get; }

    /// <summary>
    /// The adapter's own side store bundle, already resolved for this request's target.
    /// </summary>
    internal IContentStores Stores { get; }

    /// <summary>
    /// Records one failed body read on the adapter's own channel, keeping the request's store id
    /// in the log line.
    /// </summary>
    internal Action<Exception, string, Guid> ReadFailed { get; }

    /// <summary>
    /// The store id read from the target, for the read-failure log line. Unset when the adapter
    /// has none to offer.
    /// </summary>
    internal Func<string, string> StoreIdOf { get; }

    /// <summary>
    /// An adapter-owned read-coordination scope (the Editor admission lease). Unset when no
    /// adapter hosts one.
    /// </summary>
    internal Func<IDisposable> EnterRead { get; }
}
