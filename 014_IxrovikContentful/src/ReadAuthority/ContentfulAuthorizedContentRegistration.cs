using Ixrovik.Providers;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// One authorized view as a store registration: the registration, whose view it is, the lifetime
/// its reads run in, and what it owns. Disposing it ends the lifetime, so later reads are refused,
/// releases the scoped reads and then disposes what it owns.
/// </summary>
public sealed class ContentfulAuthorizedContentRegistration : IAsyncDisposable
{
    private readonly ContentfulAuthorizedContentLifetime _lifetime;
    private readonly ContentfulScopedPersonReads? _scoped;
    private IDisposable[]? _owned;

    internal ContentfulAuthorizedContentRegistration(
        ContentStoreRegistration registration,
        ContentfulAuthorizedRegistrationProvenance provenance,
        ContentfulAuthorizedContentLifetime lifetime,
        IDisposable[]? owned,
        ContentfulScopedPersonReads? scoped)
    {
        Registration = registration ?? throw new ArgumentNullException(nameof(registration));
        Provenance = provenance ?? throw new ArgumentNullException(nameof(provenance));
        _lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
        _owned = owned;
        _scoped = scoped;
    }

    public ContentStoreRegistration Registration { get; }

    public ContentfulAuthorizedRegistrationProvenance Provenance { get; }

    /// <summary>True once the registration has been disposed.</summary>
    public bool IsRevoked => _lifetime.Ended;

    /// <summary>The verification work done before the scoped reads were accepted; None for a held view.</summary>
    public ContentfulReadProof Proof => _scoped?.Proof ?? ContentfulReadProof.None;

    /// <summary>How many calls the scoped reads have sent so far; 0 for a held view.</summary>
    public int ScopedCalls => _scoped?.Calls ?? 0;

    public ValueTask DisposeAsync()
    {
        _lifetime.End();
        _scoped?.Release();
        // Each owned resource is disposed once, even when disposal is asked for again.
        foreach (IDisposable resource in Interlocked.Exchange(ref _owned, null) ?? [])
            resource.Dispose();
        return ValueTask.CompletedTask;
    }
}
