/*
 * Picks a component provider for a page by asking three sources in a fixed order: a legacy
 * dispatch, then a store-specific route, then the injected reference factories. The legacy
 * dispatch is either passed in or resolved once at construction. If the route reports an entry for
 * the page's store id, only that entry is consulted and the reference factories are skipped.
 * Reference-factory and routed eligibility checks share one guard that logs exceptions and counts
 * them as a refusal. GetProviderForPage wraps whatever it returns in an edit-tracking guard.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Hosting;

namespace Ixrovik.ComponentProviders;

/// <summary>
/// Dispatches component-provider work across the mounted store estate.
/// </summary>
public class ComponentsProviderFactory
{
    /// <summary>
    /// Held in reverse of the given order, so the last registered factory is asked first.
    /// </summary>
    private readonly IList<IReferenceComponentProviderFactory> _referenceFactories;

    /// <summary>
    /// Null when none was passed and the kernel is not composed; every use goes through a
    /// null-conditional, so the legacy step is then skipped.
    /// </summary>
    private readonly ILegacyComponentProviderDispatch _legacyDispatch;

    /// <summary>
    /// May be null, in which case eligibility failures are swallowed without a warning.
    /// </summary>
    private readonly ITraceLog _traceLog;

    public ComponentsProviderFactory(IEnumerable<IReferenceComponentProviderFactory> factories)
        : this(factories, null, null)
    {
    }

    public ComponentsProviderFactory(
        IEnumerable<IReferenceComponentProviderFactory> referenceFactories,
        ITraceLog? traceLog,
        ILegacyComponentProviderDispatch? legacyDispatch = null)
    {
        // Reverse the dependency-injection order once: later registrations are tried first,
        // earlier ones remain fallbacks.
        _referenceFactories = (referenceFactories ?? Enumerable.Empty<IReferenceComponentProviderFactory>())
            .Reverse()
            .ToList();

        _traceLog = traceLog;
        // An explicitly supplied dispatch wins; otherwise adapter resolution runs only when the
        // kernel reports it is composed, handing the trace log to the adapter factory.
        _legacyDispatch = legacyDispatch ?? (KernelAvailability.IsComposed
            ? NativeAdapterAccess.Resolve<ILegacyComponentProviderDispatch, Ixrovik.Content.TraceLogAdapterFactory<ILegacyComponentProviderDispatch>>(
                null,
                "Legacy component providers",
                factory => factory(traceLog))
            : null);
    }

    /// <summary>
    /// Gets the first store-specific provider registered for the page.
    /// </summary>
    public virtual IComponentsProvider? GetProviderForPage(ContentItemReference? pageReference)
    {
        if (pageReference == null)
        {
            return null;
        }
        IComponentsProvider? provider = this.CreateProvider(pageReference);

        // A provider that is already a guard is returned as is, so repeated calls never nest
        // guards.
        return provider == null ? null : provider is EditOperationTrackingGuardComponentsProvider
            ? provider
            : new EditOperationTrackingGuardComponentsProvider(provider, pageReference);
    }

    /// <summary>
    /// Returns true when a registered factory can provide the page.
    /// </summary>
    public virtual bool CanHandlePage(ContentItemReference pageReference)
    {
        if (pageReference == null)
        {
            return false;
        }
        if (_legacyDispatch?.CanHandle(pageReference) == true)
        {
            return true;
        }
        // A true result ends the decision here even when routed is null, so the reference
        // factories are not consulted for that store.
        if (PersonReadRoute.ComponentsFor(StoreIdOf(pageReference), out var routed))
        {
            return routed is not null && CanHandleSafely(
                routed,
                () => routed.CanHandle(pageReference));
        }
        return _referenceFactories.Any(
            factory => CanHandleSafely(
                factory,
                () => factory.CanHandle(pageReference)));

    }

    private IComponentsProvider? CreateProvider(ContentItemReference pageReference)
    {
        // The legacy dispatch takes precedence over routed and reference factories whenever it
        // yields a non-null provider.
        var legacyProvider = _legacyDispatch?.CreateProvider(pageReference);
        if (legacyProvider != null)
        {
            return legacyProvider;
        }
        if (PersonReadRoute.ComponentsFor(StoreIdOf(pageReference), out var routed))
        {
            return routed is not null && CanHandleSafely(
                routed,
                () => routed.CanHandle(pageReference))
                ? routed.CreateProvider(pageReference)
                : null;
        }
        // The first factory whose check passes is used even if its CreateProvider returns null;
        // later factories are not tried then.
        foreach (var factory in _referenceFactories)
        {
            if (CanHandleSafely(
                    factory,
                    () => factory.CanHandle(pageReference)))
            {
                // Only the eligibility check is guarded; an exception thrown while creating the
                // provider reaches the caller.
                return factory.CreateProvider(pageReference);
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the store id of a page reference, falling back to its database name
    /// when no store id is recorded.
    /// </summary>
    private static string StoreIdOf(ContentItemReference page) =>
        string.IsNullOrWhiteSpace(page.StoreId) ? page.DatabaseName : page.StoreId;

    /// <summary>
    /// Turns any exception from the check into false after a warning naming the factory's runtime
    /// type, so one failing factory cannot stop the search.
    /// </summary>
    private bool CanHandleSafely(
        object factory,
        Func<bool> canHandle)
    {
        try
        {
            return canHandle();
        }
        catch (Exception exception)
        {
            _traceLog?.Warn<ComponentsProviderFactory>(
                $"Component-provider factory {factory.GetType().FullName} failed eligibility detection; continuing with the next factory.",
                exception);
            return false;
        }
    }
}
