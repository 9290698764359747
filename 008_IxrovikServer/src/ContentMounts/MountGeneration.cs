using Ixrovik.Integrations;
using Ixrovik.Providers;

namespace Ixrovik.Server.ContentMounts;

public sealed record MountGenerationHostOptions
{
    /// <summary>
    /// How long one wait for a content change lasts before giving up.
    /// </summary>
    public TimeSpan ChangeWait { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Delays between successive resync attempts.
    /// </summary>
    public IReadOnlyList<TimeSpan> ResyncRetryDelays { get; init; } =
    [
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromMinutes(1),
    ];
}

/// <summary>
/// Holds a generation and its store registration. Reads through
/// <see cref="TryWhileServing{T}"/> are admitted only while the generation
/// still serves. Disposing the lease releases it once.
/// </summary>
public sealed class MountGenerationLease<TGeneration> : IDisposable
    where TGeneration : class
{
    readonly Func<Func<TGeneration, bool>, bool> _whileServing;
    /// <summary>
    /// Nulled on dispose; a null field means the lease was already released.
    /// </summary>
    Action? _release;

    internal MountGenerationLease(
        TGeneration generation,
        ContentStoreRegistration registration,
        Action release,
        Func<Func<TGeneration, bool>, bool> whileServing)
    {
        Generation = generation;
        Registration = registration;
        _release = release;
        _whileServing = whileServing;
    }

    public TGeneration Generation { get; }
    public ContentStoreRegistration Registration { get; }

    public bool TryWhileServing<T>(Func<TGeneration, T> read, out T? value)
    {
        ArgumentNullException.ThrowIfNull(read);

        var answer = default(T);
        // The read runs inside the callback, so it executes only if the generation is still
        // serving when admitted; otherwise it never runs.
        bool admitted = _whileServing(generation =>
        {
            answer = read(generation);
            return true;
        });

        // A refused read yields default even if the callback wrote nothing, so callers must check
        // the return value, not value.
        value = admitted ? answer : default;
        return admitted;
    }

    /// <summary>
    /// Interlocked.Exchange clears the release before invoking it, so concurrent or repeated
    /// Dispose calls run the release at most once.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}

public abstract class MountGenerationLeases
{
    /// <summary>
    /// A private protected constructor keeps subclasses within this assembly.
    /// </summary>
    private protected MountGenerationLeases()
    {
    }

    public abstract IDisposable Read();
    public abstract MountWriteLease Write();
    public abstract bool IsRetired { get; }
    public abstract bool IsWriteBarred { get; }
    public abstract string? PersonRefusal { get; }
    public abstract MountGenerationLeases AdmittingPersons { get; }
}

/// <summary>The store registration and subscriptions a generation publishes.</summary>
public sealed record MountGenerationPublication(
    ContentStoreRegistration Registration,
    IReadOnlyList<IDisposable> Subscriptions);

/// <summary>A mount's health, with an optional <see cref="Detail"/>.</summary>
public sealed record MountHealth(ContentIntegrationHealth Health, string? Detail);

/// <summary>One declared integration's provider name and CMS name.</summary>
public sealed record MountIntegrationDescriptor(string Provider, string CmsName)
{
    /// <summary>The CMS name the named provider declared, or null when it declared none.</summary>
    public static string? CmsNameOf(IEnumerable<MountIntegrationDescriptor>? integrations, string provider) =>
        provider is null
            ? null
            : integrations?.FirstOrDefault(integration =>
                string.Equals(integration.Provider, provider, StringComparison.OrdinalIgnoreCase))?.CmsName;
}
