/*
 * Keeps the cached settings stores in step with content changes. Attach subscribes once to content
 * item events and store invalidation events on the bus's Invalidation phase. Item events pass
 * through OnItemEvent, which filters them by store and path before calling InvalidateAll, while a
 * store invalidation from the settings store calls InvalidateAll directly. InvalidateAll calls
 * Invalidate on each store reference that is not null, then raises the static Invalidated event.
 */
using System;
using Ixrovik.Changes;
using Ixrovik.Settings.Caching;

namespace Ixrovik.Settings.ItemBacked;

/// <summary>
/// Clears every cached settings store when settings content changes: on an item event from the
/// settings store whose path is unknown or inside the settings items, and on a settings store
/// invalidation.
/// </summary>
public class SettingsCacheInvalidator
{
    private readonly IContentEventBus _contentEvents;
    /// <summary>
    /// Optional; when it is null, an item event with a known path never clears the caches, and only
    /// path-less events from the settings store do.
    /// </summary>
    private readonly SettingsItemScope _settingsItems;
    private readonly CachedLicenseStore _licenseStore;
    private readonly CachedRootSettingsStore _rootSettingsStore;
    private readonly CachedAiProviderStore _providerStore;
    private readonly CachedAiModelStore _modelStore;
    private readonly CachedMcpServerStore _mcpServerStore;
    private readonly CachedSearchSettingsStore _searchSettingsStore;
    private readonly CachedReviewsSettingsStore _reviewsSettingsStore;
    private readonly CachedTranslationConfigStore _translationConfigStore;
    private readonly CachedCustomCommandsStore _customCommandsStore;
    private readonly CachedContentSchemaStore _contentSchemaStore;
    private readonly CachedWorkspaceStore _workspaceStore;
    private readonly CachedHomeQuickActionStore _homeQuickActionStore;
    private readonly CachedSamplePromptStore _samplePromptStore;
    private readonly CachedTreeIndicatorStore _treeIndicatorStore;
    private readonly CachedAiGeneratorStore _aiGeneratorStore;
    private readonly CachedMcpAccessSettingsStore _mcpAccessSettingsStore;
    private readonly CachedAgentToolStore _agentToolStore;
    private readonly CachedTranslationProviderStore _translationProviderStore;
    private readonly CachedTextCompletionSettingsStore _textCompletionSettingsStore;
    /// <summary>
    /// Guarded by _attachLock so that concurrent Attach calls subscribe the handlers at most once.
    /// </summary>
    private bool _attached;
    private readonly object _attachLock = new();

    public SettingsCacheInvalidator(
        CachedLicenseStore licenseStore,
        CachedRootSettingsStore rootSettingsStore,
        CachedAiProviderStore providerStore,
        CachedAiModelStore modelStore,
        CachedMcpServerStore mcpServerStore,
        CachedSearchSettingsStore searchSettingsStore,
        CachedReviewsSettingsStore reviewsSettingsStore,
        CachedTranslationConfigStore translationConfigStore,
        CachedCustomCommandsStore customCommandsStore,
        CachedContentSchemaStore contentSchemaStore,
        CachedWorkspaceStore workspaceStore,
        CachedHomeQuickActionStore homeQuickActionStore,
        CachedSamplePromptStore samplePromptStore,
        CachedTreeIndicatorStore treeIndicatorStore,
        CachedAgentToolStore agentToolStore,
        CachedTranslationProviderStore translationProviderStore,
        CachedTextCompletionSettingsStore textCompletionSettingsStore,
        IContentEventBus contentEvents = null,
        CachedAiGeneratorStore aiGeneratorStore = null,
        CachedMcpAccessSettingsStore mcpAccessSettingsStore = null,
        SettingsItemScope settingsItems = null)
    {
        // With no bus passed in, the shared ContentEventBus.Instance is used, so every invalidator
        // built this way listens on the same bus.
        _contentEvents = contentEvents ?? ContentEventBus.Instance;
        _settingsItems = settingsItems;
        _licenseStore = licenseStore;
        _rootSettingsStore = rootSettingsStore;
        _providerStore = providerStore;
        _modelStore = modelStore;
        _mcpServerStore = mcpServerStore;
        _searchSettingsStore = searchSettingsStore;
        _reviewsSettingsStore = reviewsSettingsStore;
        _translationConfigStore = translationConfigStore;
        _customCommandsStore = customCommandsStore;
        _contentSchemaStore = contentSchemaStore;
        _workspaceStore = workspaceStore;
        _homeQuickActionStore = homeQuickActionStore;
        _samplePromptStore = samplePromptStore;
        _treeIndicatorStore = treeIndicatorStore;
        _agentToolStore = agentToolStore;
        _translationProviderStore = translationProviderStore;
        _textCompletionSettingsStore = textCompletionSettingsStore;
        _aiGeneratorStore = aiGeneratorStore;
        _mcpAccessSettingsStore = mcpAccessSettingsStore;
    }

    /// <summary>Subscribes to the content events once; later calls do nothing.</summary>
    public void Attach()
    {
        // The flag is set inside the lock but the subscriptions happen outside it, so a second
        // caller returns at once even while the first is still subscribing.
        lock (_attachLock)
        {
            if (_attached)
                return;

            _attached = true;
        }

        // Both handlers are registered for the Invalidation phase; each delivery is filtered by
        // source store before any cache is touched.
        _contentEvents.Subscribe<ContentItemEvent>(ContentEventPhase.Invalidation, OnItemEvent);
        _contentEvents.Subscribe<ContentStoreInvalidatedEvent>(ContentEventPhase.Invalidation, invalidated =>
        {
            if (SettingsStoreEvents.IsFromSettingsStore(invalidated))
                InvalidateAll();
        });
    }

    /// <summary>Raised after every invalidation of the cached stores.</summary>
    public static event Action Invalidated;

    /// <summary>Invalidates every cached store, then raises <see cref="Invalidated"/>; a failing
    /// handler is ignored.</summary>
    public void InvalidateAll()
    {
        // The finally block raises Invalidated even when a store's Invalidate throws; that
        // exception still leaves InvalidateAll afterwards, and the stores after the failing one in
        // the list are not reached.
        try
        {
            InvalidateStores();
        }
        finally
        {
            try
            {
                // Exceptions from subscribers are swallowed here, so a subscriber cannot make
                // InvalidateAll fail.
                Invalidated?.Invoke();
            }
            catch
            {
            }
        }
    }

    private void InvalidateStores()
    {
        // The null-conditional calls let stores be left out: the last three constructor parameters
        // default to null, and any other store passed as null is skipped as well.
        _licenseStore?.Invalidate();
        _rootSettingsStore?.Invalidate();
        _providerStore?.Invalidate();
        _modelStore?.Invalidate();
        _mcpServerStore?.Invalidate();
        _searchSettingsStore?.Invalidate();
        _reviewsSettingsStore?.Invalidate();
        _translationConfigStore?.Invalidate();
        _customCommandsStore?.Invalidate();
        _contentSchemaStore?.Invalidate();
        _workspaceStore?.Invalidate();
        _homeQuickActionStore?.Invalidate();
        _samplePromptStore?.Invalidate();
        _treeIndicatorStore?.Invalidate();
        _agentToolStore?.Invalidate();
        _translationProviderStore?.Invalidate();
        _textCompletionSettingsStore?.Invalidate();
        _aiGeneratorStore?.Invalidate();
        _mcpAccessSettingsStore?.Invalidate();
    }

    private void OnItemEvent(ContentItemEvent contentEvent)
    {
        // Events from any other store return here, before the path is read.
        if (!SettingsStoreEvents.IsFromSettingsStore(contentEvent))
            return;

        var path = contentEvent.Path;
        // A path-less event cannot be placed inside or outside the settings items, so it clears
        // every cache.
        if (path is null)
        {
            InvalidateAll();
            return;
        }

        // With a scope, only paths it contains invalidate; without one, an event that carries a
        // path is ignored.
        if (_settingsItems is not null && _settingsItems.Contains(path))
            InvalidateAll();
    }
}
