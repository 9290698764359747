using Ixrovik.Extensions.Preview;


namespace Ixrovik.PersonPreview;

/// <summary>
/// The port's transport verdict on one form of the individual preview gateway, so every adapter
/// maps one proven answer instead of reasoning separately: an <see cref="Answer"/> to serve, or
/// a <see cref="PreviewRefusal"/> to refuse. <see cref="Headers"/> are provider-proven
/// representation metadata the adapter places on that one response; <see cref="Dispose"/> ends
/// the read lease the adapter holds across its answer.
/// </summary>
public sealed class PreviewGatewayOutcome : IDisposable
{
    // One shared empty dictionary for the header-less answers, so the common case allocates none.
    private static readonly IReadOnlyDictionary<string, string> NoHeaders =
        new Dictionary<string, string>();

    /// <summary>
    /// Null once disposed, so a second Dispose finds nothing and the lease is ended at most once.
    /// </summary>
    private IDisposable _lease;

    internal PreviewGatewayOutcome(
        PersonPreviewAnswer answer,
        PreviewRefusal error,
        IReadOnlyDictionary<string, string> headers = null,
        IDisposable lease = null )
    {
        Answer = answer;
        Error = error;
        // A null header set becomes the shared empty dictionary, so adapters can enumerate Headers
        // without a null check.
        Headers = headers ?? NoHeaders;
        _lease = lease;
    }

    /// <summary>The proven answer to serve; <c>null</c> when the request was refused.</summary>
    public PersonPreviewAnswer Answer { get; }

    /// <summary>The generic refusal to answer with; <c>null</c> when an answer is present.</summary>
    public PreviewRefusal Error { get; }

    /// <summary>Provider-proven representation headers for <see cref="Answer"/>.</summary>
    public IReadOnlyDictionary<string, string> Headers { get; }

    /// <summary>Ends the read lease, once; a refusal holds none and disposes to nothing.</summary>
    public void Dispose()
    {
        // Take the lease and clear the field before disposing, so a repeat call, even one made
        // from inside the lease's own Dispose, sees null and does nothing.
        var held = _lease;
        _lease = null;
        held?.Dispose();
    }
}
