using Ixrovik.Content;
using Ixrovik.Providers;
using Ixrovik.Server.ContentMounts;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Integrations.Mounts;

/// <summary>
/// The running owner of one CMS mount: keeps its generation in a <see cref="MountGenerationHost{TGeneration, TSettings}"/>
/// fed from the host's configuration or from the mount's committed revision rows, and leaves to the CMS
/// how a generation is built, published and described.
/// </summary>
public abstract class MountOwner<TGeneration, TSettings> : IMountOwner
    where TGeneration : class, IDisposable
    where TSettings : class
{
    private readonly IMountRevisionSource<TSettings>? _rows;

    /// <summary>
    /// Creates the owner over <paramref name="configured"/> settings, or over the committed
    /// <paramref name="rows"/> when none are configured; nothing loads until <see cref="InitializeAsync"/>.
    /// </summary>
    protected MountOwner(
        IServiceProvider services, ILogger logger, MountIdentity mount, MountLifecycleTexts texts,
        TSettings? configured, IMountRevisionSource<TSettings>? rows)
    {
        Services = services ?? throw new ArgumentNullException(nameof(services));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        Mount = mount ?? throw new ArgumentNullException(nameof(mount));
        Texts = texts ?? throw new ArgumentNullException(nameof(texts));
        Configured = configured;
        _rows = rows;
        Host = new MountGenerationHost<TGeneration, TSettings>(mount, new GenerationFactory(this), services, logger);
    }

    protected IServiceProvider Services { get; }

    protected ILogger Logger { get; }

    public MountIdentity Mount { get; }

    /// <summary>The settings from the host's configuration, or null when the mount follows its committed rows.</summary>
    protected TSettings? Configured { get; }

    /// <summary>The host that keeps this mount's generation available.</summary>
    protected MountGenerationHost<TGeneration, TSettings> Host { get; }

    private MountLifecycleTexts Texts { get; }

    /// <summary>The scope person links of this mount are kept under; null until a generation serves.</summary>
    public virtual string? LinkScope => null;

    public MountHealth Health => Host.Health;

    public IReadOnlyList<ContentStoreRegistration> GetStoreRegistrations() => Host.GetStoreRegistrations();

    public Task InitializeAsync(CancellationToken cancellationToken) =>
        Host.InitializeAsync(Configured, () => _rows, cancellationToken);

    /// <summary>Follows the committed rows; a configured mount has none to follow.</summary>
    public Task ReconcileAsync(CancellationToken cancellationToken) =>
        _rows is null ? Task.CompletedTask : Host.ReconcileAsync(_rows, cancellationToken);

    public bool IsApplying(int mountRevision) => Host.IsApplying(mountRevision);

    public void AnnounceActivation() => Host.AnnounceActivation();

    /// <summary>No actor may author through a projection unless the CMS says so.</summary>
    public virtual bool CanRequestAuthor(ContentStoreRegistration projection, ActingSubject actor) => false;

    protected abstract Task<TGeneration> BuildAsync(TSettings settings, CancellationToken cancellationToken);

    protected abstract MountGenerationPublication Publish(TGeneration generation, MountGenerationLeases leases);

    /// <summary>Whether the generation's store accepts writes.</summary>
    protected abstract bool Writes(TGeneration generation);

    /// <summary>Describes the mount; <paramref name="generation"/> is null while none serves.</summary>
    protected abstract ContentIntegrationDescriptor Describe(TGeneration? generation, MountHealth health, string? cacheScope);

    /// <summary>The failure's text meant for display, or null to show the lifecycle text.</summary>
    protected abstract string? DescribeFailure(Exception exception);

    /// <summary>What the settings point at, so a revision pointing elsewhere refreshes the whole store; null when they say nothing.</summary>
    protected virtual string? SourceIdentityOf(TSettings settings) => null;

    /// <summary>
    /// The description of this mount while no generation serves it: its CMS, its health and the
    /// store it last served, if any.
    /// </summary>
    protected ContentIntegrationDescriptor DescribeUnserved(string id, string description, MountHealth health, string? cacheScope)
    {
        var descriptor = new ContentIntegrationDescriptor
        {
            Id = id,
            Name = Texts.CmsName,
            Kind = "cms",
            Description = description,
            CanWrite = false,
            Health = health.Health,
            HealthDetail = health.Detail,
        };
        if (!string.IsNullOrEmpty(cacheScope)) descriptor.Databases.Add(cacheScope);
        return descriptor;
    }

    public void Dispose() => Host.Dispose();

    /// <summary>Hands the host this owner's building, publishing and describing.</summary>
    private sealed class GenerationFactory(MountOwner<TGeneration, TSettings> owner)
        : IMountGenerationFactory<TGeneration, TSettings>
    {
        public MountLifecycleTexts Texts => owner.Texts;

        public Task<TGeneration> BuildAsync(TSettings settings, CancellationToken cancellationToken) =>
            owner.BuildAsync(settings, cancellationToken);

        public MountGenerationPublication Publish(TGeneration generation, MountGenerationLeases? leases) =>
            owner.Publish(generation, leases!);

        public bool CanWrite(TGeneration generation) => owner.Writes(generation);

        public ContentIntegrationDescriptor Describe(TGeneration generation, MountHealth health, string cacheScope) =>
            owner.Describe(generation, health, cacheScope);

        public string DescribeFailure(Exception exception) => owner.DescribeFailure(exception)!;

        public string? SourceIdentityOf(TSettings settings) => owner.SourceIdentityOf(settings);
    }
}
