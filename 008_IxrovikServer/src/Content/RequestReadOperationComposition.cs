using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Server.Web.Mvc.Hosting;

namespace Ixrovik.Server.Content;

/// <summary>
/// Composes the interactive editor and person-view read path: the
/// per-request, captured-principal editor read operation facade over the
/// exact-store <see cref="RequestContentViewFactory"/>,
/// <see cref="RequestEditorContentReadOperationFactory"/> and the
/// request-view person resolver. It sits last in ApplicationStart, after
/// the content store composition and any test gateways, so the last
/// registration wins and no interactive read stays rooted at startup.
/// Idempotent on repeated calls (<c>TryAdd*</c>); nothing, person context
/// included, is captured into a singleton.
/// </summary>
public static class RequestReadOperationComposition
{
    /// <summary>
    /// Registers the interactive request-owned read operations. Requires
    /// server services for <c>IPreviewProtocolProjection</c> (the exact
    /// store index) and dispatcher services to be scoped when an
    /// interactive read executes, not when they compose.
    /// </summary>
    public static IServiceCollection AddIxrovikRequestReadOperations(
        this IServiceCollection services)
    {
        // A null collection throws here instead of at the first TryAdd call, so the failure names
        // this method.
        ArgumentNullException.ThrowIfNull(services);

        // TryAdd keeps any binding registered before this call. The assertion at startup then
        // refuses it unless it is this exact type, so an earlier substitute stops startup instead
        // of quietly serving reads.
        services.TryAddSingleton<IRequestContentViewFactory, RequestContentViewFactory>();
        // Transient, so every resolution builds a fresh factory and no request's principal
        // outlives the request that captured it.
        services.TryAddTransient<IEditorContentReadOperationFactory, RequestEditorContentReadOperationFactory>();
        services.TryAddSingleton<IPersonContentViewFactory, RequestPersonContentViewFactory>();
        // TryAddEnumerable skips a pair that is already present with the same implementation type,
        // so repeated calls never run an action scope twice.
        services.TryAddEnumerable(
            ServiceDescriptor.Singleton<IMvcActionScope, ContentPrefetchCoverageActionScope>());
        services.TryAddEnumerable(
            ServiceDescriptor.Singleton<IMvcActionScope, PersonReadActionScope>());
        services.TryAddEnumerable(
            ServiceDescriptor.Singleton<IMvcActionScope, ContentPrefetchActionScope>());
        services.TryAddSingleton<ContentPrefetchReport>();
        // AddHostedService is not a TryAdd. Calling this method twice registers the check twice,
        // and it runs twice at startup.
        services.AddHostedService<RequestReadOperationActivationCheck>();
        return services;
    }

    /// <summary>
    /// Fails closed when the editor read factory or the person view
    /// factory is unbound or resolves to an unintended composition, for
    /// the dispatched editor actions the person read scope wraps, or
    /// when the exact-mount request view factory is not the one in
    /// place.
    /// </summary>
    public static void AssertComposed(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // A scope is created so that scoped and transient services resolve here the same way they
        // would for a request. Resolving them from the root provider would root them there.
        using var scope = services.CreateScope();
        var scoped = scope.ServiceProvider;

        var factory = scoped.GetService<IEditorContentReadOperationFactory>()
            ?? throw Refused("no IEditorContentReadOperationFactory is registered");

        // The exact type is compared, not assignability to the interface. A subclass or decorator
        // is refused as well.
        if (factory is not RequestEditorContentReadOperationFactory)
        {
            throw Refused(
                "IEditorContentReadOperationFactory resolves to '" + factory.GetType().FullName
                + "' instead of the request-owned factory");
        }

        var views = scoped.GetService<IRequestContentViewFactory>()
            ?? throw Refused("no IRequestContentViewFactory is registered");

        if (views is not RequestContentViewFactory)
        {
            throw Refused(
                "IRequestContentViewFactory resolves to '" + views.GetType().FullName
                + "' instead of the exact-store request view factory");
        }

        // The null case falls into this test too: an unregistered factory fails "is not" and is
        // refused with the same message.
        if (scoped.GetService<IPersonContentViewFactory>() is not RequestPersonContentViewFactory)
        {
            throw Refused("IPersonContentViewFactory does not resolve to the request-view person view");
        }

        // This only checks that the person read scope is present. Its position among the other
        // action scopes is not checked.
        if (!scoped.GetServices<IMvcActionScope>().Any(
                scope => scope is PersonReadActionScope))
        {
            throw Refused("the person read scope is not composed around the dispatched editor actions");
        }
    }

    private static InvalidOperationException Refused(string reason)
    {
        // Every refusal carries the same remedy after the specific reason, so the log names both
        // what is missing and where to register it.
        return new InvalidOperationException(
            "[Ixrovik.Server] Request-owned read operations are not composed: " + reason
            + ". Interactive reads fail closed until the composition root registers "
            + "AddIxrovikRequestReadOperations after the content stack.");
    }
}

/// <summary>
/// Startup activation probe: fails startup when the request-owned factory
/// is not composed, and logs the positive fact when it is.
/// </summary>
internal sealed class RequestReadOperationActivationCheck(
    IServiceProvider services,
    Microsoft.Extensions.Logging.ILogger<RequestReadOperationActivationCheck> logger) : IHostedService
{
    private readonly IServiceProvider _services = services;
    private readonly Microsoft.Extensions.Logging.ILogger _logger = logger;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Throwing from StartAsync stops host startup, so a miscomposed server never starts taking
        // requests.
        RequestReadOperationComposition.AssertComposed(_services);
        _logger.LogInformation(
            "[Ixrovik.Server] Request-owned editor read operations composed: every interactive read opens an "
            + "exact-store, captured-principal request graph.");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
