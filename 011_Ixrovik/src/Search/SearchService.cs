/*
 * Runs content searches confined to one explicitly registered store and locale, and separately
 * asks a chat completion model for image-search keywords. A search resolves the acting user and
 * re-reads the caller's context item from the store. It then builds a SearchContext that parses a
 * template suffix, fills in media roots and checks that every root can be read. A path or GUID
 * query is looked up directly. Any other query fans out to the matching providers in parallel, and
 * the processors then run over the results in priority order. Every item is filtered again by
 * store, locale, template, root scope and the user's read access before the list is cut to
 * MaxResults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.AiSearch;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Providers;
using Ixrovik.Security;
using Ixrovik.Utils;

namespace Ixrovik.Search
{
  /// <summary>
  /// Core search service that coordinates multiple search providers and result processors.
  /// </summary>
  public class SearchService : ISearchService
  {
    /// <summary>
    /// Never null once built: each constructor swaps a null sequence for an empty one, so the LINQ
    /// in SearchAsync needs no null checks.
    /// </summary>
    private readonly IEnumerable<ISearchProvider> _providers;
    private readonly IEnumerable<ISearchResultProcessor> _processors;
    private readonly ITraceLog _traceLog;
    private readonly IxrovikSettings _settings;
    /// <summary>
    /// Set only by the first constructor, while _findRegistration is set only by the others, so
    /// SearchAsync picks its RequireScope overload by whichever of the two is non-null.
    /// </summary>
    private readonly IContentStores _stores;
    private readonly Func<string, ContentStoreRegistration> _findRegistration;
    /// <summary>
    /// Called once per search. An empty or null result makes SearchAsync return an empty list
    /// rather than search anonymously.
    /// </summary>
    private readonly Func<string> _effectiveUserName;
    /// <summary>
    /// Starts as the shared Registry reads. Only the subject-capturing constructor can swap in
    /// another SearchStoreReads.
    /// </summary>
    private readonly SearchStoreReads _reads = SearchStoreReads.Registry;

    /// <summary>
    /// Leaves _findRegistration null, so scope is checked against the resolved store registry, and
    /// the user is read from the ambient subject at each search.
    /// </summary>
    public SearchService(IEnumerable<ISearchProvider> providers, IEnumerable<ISearchResultProcessor> processors, ITraceLog traceLog, IxrovikSettings settings, IContentStores registry = null)
    {
      _providers = providers ?? Enumerable.Empty<ISearchProvider>();
      _processors = processors ?? Enumerable.Empty<ISearchResultProcessor>();
      _traceLog = traceLog;
      _settings = settings;
      _stores = NativeAdapterAccess.ResolveService<IContentStores>(registry, "Content store registry");
      // Stored as a method group, so the ambient subject is read when SearchAsync runs, not when
      // the service is built.
      _effectiveUserName = CaptureEffectiveUserName;
    }

    public SearchService(
      IEnumerable<ISearchProvider> providers,
      IEnumerable<ISearchResultProcessor> processors,
      ITraceLog traceLog,
      IxrovikSettings settings,
      Func<string, ContentStoreRegistration> findRegistration,
      ActingSubject capturedSubject,
      SearchStoreReads reads = null)
    {
      _providers = providers ?? Enumerable.Empty<ISearchProvider>();
      _processors = processors ?? Enumerable.Empty<ISearchResultProcessor>();
      _traceLog = traceLog;
      _settings = settings;
      // Checked before findRegistration, so a null subject is reported first when both arguments
      // are null.
      if (capturedSubject is null) throw new ArgumentNullException(nameof(capturedSubject));
      _findRegistration = findRegistration ?? throw new ArgumentNullException(nameof(findRegistration));
      // Only a Person subject with a non-blank SubjectId yields a user name. Any other kind gives
      // null, which turns every later search into an empty result.
      var userName = capturedSubject.Kind == ActingSubjectKind.Person
        && !string.IsNullOrWhiteSpace(capturedSubject.SubjectId)
        ? capturedSubject.UserName
        : null;
      // The name is fixed here, so this instance searches as the same user for its whole lifetime.
      _effectiveUserName = () => userName;
      _reads = reads ?? SearchStoreReads.Registry;
    }

    /// <summary>
    /// Chains to the constructor above, so the same scope and subject rules apply.
    /// </summary>
    public SearchService(
      IEnumerable<ISearchProvider> providers,
      IEnumerable<ISearchResultProcessor> processors,
      ITraceLog traceLog,
      IxrovikSettings settings,
      Ixrovik.Content.Editor.IEditorContentItemLoader viewItemLoader,
      Func<string, ContentStoreRegistration> findRegistration,
      ActingSubject capturedSubject,
      SearchStoreReads reads = null)
      : this(providers, processors, traceLog, settings, findRegistration, capturedSubject, reads)
    {
    }

    /// <summary>
    /// Generates concise image-search keywords for the given page content using the
    /// configured text completion model, so image providers can be searched
    /// for imagery matching the page.
    /// </summary>
    public async Task<string> GenerateImageSearchTermsAsync(string pageContent, string pageName)
    {
      try
      {
        // Gives up only when both inputs are blank; a page name alone or content alone is enough
        // to build the prompt.
        if (string.IsNullOrWhiteSpace(pageContent) && string.IsNullOrWhiteSpace(pageName))
        {
          _traceLog.Warn<SearchService>("No content given for image search term generation");
          return null;
        }

        // Every failure below is signalled by a null return plus a trace entry, never by an
        // exception to the caller.
        var model = _settings.GetTextCompletionModel();
        if (model == null)
        {
          _traceLog.Warn<SearchService>("Text completion model is not configured for image search term generation");
          return null;
        }

        var client = Ai.Clients.ChatGptApiClient.Create(model, _traceLog);
        if (client == null)
        {
          _traceLog.Error<SearchService>("Failed to create API client for image search term generation");
          return null;
        }

        var chatMessages = new List<Ai.Clients.ChatMessage>
        {
          new()
          {
            Role = "system",
            Content = "You generate concise image-search keywords. Given the page/field context, output only the search terms - a few keywords describing imagery that would suit the content. No sentences, no punctuation, no explanations. Reply with the search terms only.",
            Name = "System"
          },
          new()
          {
            Role = "user",
            Content = $"Page Name: {pageName}\n\nContent:\n{pageContent}\n\nSearch terms:",
            Name = "User"
          }
        };

        var aiResponse = await client.GetResponse(model, chatMessages, null, null, model.MaxResponseTokens, false, false);
        // Blank content is checked before Error, so a reply that carries an error but no content
        // is logged as an empty response.
        if (aiResponse == null || string.IsNullOrWhiteSpace(aiResponse.Content))
        {
          _traceLog.Error<SearchService>("AI API returned null or empty response for image search term generation");
          return null;
        }

        if (!string.IsNullOrWhiteSpace(aiResponse.Error))
        {
          _traceLog.Error<SearchService>("AI API error during image search term generation: " + aiResponse.Error);
          return null;
        }

        return aiResponse.Content?.Trim();
      }
      catch (Exception ex)
      {
        _traceLog.Error<SearchService>("Error generating image search terms: " + ex.Message, ex);
        return null;
      }
    }

    public async Task<IList<ItemDescriptor>> SearchAsync(
      ItemDescriptor contextItem,
      string index,
      string query,
      string[] rootItemIds,
      int maxResults,
      bool skipValidation,
      bool nameOnly = false,
      string contentStore = null,
      string locale = null)
    {
      // ??= fills only missing values, so an explicit store or locale wins. The check below then
      // requires the context item to agree with it.
      contentStore ??= contextItem?.Database;
      locale ??= contextItem?.Language;
      // Scope is validated before the user is looked up, so an unregistered store or unsupported
      // locale throws even for an anonymous caller.
      if (_findRegistration is not null)
        RequireScope(_findRegistration, contentStore, locale);
      else
        RequireScope(_stores, contentStore, locale);
      // Ordinal comparison, so a context item in locale "EN" against a requested "en" throws
      // rather than being treated as a match.
      if (contextItem is not null
        && (!string.Equals(contextItem.Database, contentStore, StringComparison.Ordinal)
          || !string.Equals(contextItem.Language, locale, StringComparison.Ordinal)))
      {
        throw new ArgumentException("Search context must belong to the requested store and locale.");
      }

      var effectiveUserName = _effectiveUserName();
      if (string.IsNullOrWhiteSpace(effectiveUserName))
        return new List<ItemDescriptor>();

      if (string.IsNullOrWhiteSpace(query))
        return new List<ItemDescriptor>();

      // The caller's descriptor is used only as an id. The stored row must exist, be readable by
      // the user and still sit in the requested store and locale, or the search returns nothing.
      var resolvedContextItem = contextItem is null ? null : ReadContextItem(contextItem, effectiveUserName);
      if (contextItem is not null
        && (resolvedContextItem is null
          || !string.Equals(resolvedContextItem.StoreId, contentStore, StringComparison.Ordinal)
          || !string.Equals(resolvedContextItem.LanguageName, locale, StringComparison.Ordinal)))
      {
        return new List<ItemDescriptor>();
      }

      var context = await BuildSearchContextAsync(
        resolvedContextItem, index, query, rootItemIds, maxResults, skipValidation, nameOnly,
        contentStore, locale, effectiveUserName);

      // Covers roots that fail to parse, are missing, lie outside the scope or are unreadable, and
      // a media search with no media roots.
      if (context.RootAuthorizationFailed)
        return new List<ItemDescriptor>();

      // Shortcut skipped for name-only searches. A query such as "/home/news" is resolved as a
      // path, and a GUID query as an item id. Providers and processors are bypassed, and the
      // single item is still gated by CanReturnItem, where root scope falls back to the tree walk.
      if (!context.NameOnly
        && (context.Query.StartsWith("/")
          || Guid.TryParse(context.Query, out _)))
      {
        var requestedReference = context.Query.StartsWith("/")
          ? context.Reads.ResolvePlace(ContractBrowseTree.StoreIdNamed(context.DatabaseName), context.Query, context.LanguageName)
          : null;
        var item = context.Query.StartsWith("/")
          ? requestedReference is null ? null : context.Reads.Describe(context.DatabaseName, requestedReference.ItemId, context.LanguageName)
          : context.Reads.Describe(context.DatabaseName, Guid.Parse(context.Query), context.LanguageName);
        return CanReturnItem(item, context) ? new List<ItemDescriptor> { Describe(item) } : new();
      }

      // Priority ascending. Task.WhenAll keeps task order, so this order also sets the order of
      // the merged results that processors receive.
      var applicableProviders = _providers
        .Where(p => p.CanHandle(context))
        .OrderBy(p => p.Priority)
        .ToList();

      if (!applicableProviders.Any())
      {
        _traceLog.Warn<SearchService>($"No search providers can handle query: {query}");
        return new List<ItemDescriptor>();
      }

      // The tasks start together when WhenAll enumerates them, and a failing provider contributes
      // an empty list instead of failing the search.
      var providerTasks = applicableProviders.Select(p => ExecuteProviderSafelyAsync(p, context));
      var allResults = (await Task.WhenAll(providerTasks))
        .Where(r => r is not null)
        .SelectMany(r => r)
        .Where(r => r?.Item is not null)
        .ToList();
      // Built from the raw provider output before filtering, so a provider's claim of finding an
      // item below a root can spare that item the ancestry walk.
      var foundBelowRoots = FoundBelowRequestedRoots(allResults, context);
      // First filter, so processors never see rows outside the scope or rows the user cannot read.
      allResults = allResults.Where(r => CanReturnItem(r.Item, context, foundBelowRoots)).ToList();

      var processors = _processors.OrderBy(p => p.Priority).ToList();
      foreach (var processor in processors)
      {
        try
        {
          // Each processor gets the previous processor's output. A failing processor is skipped
          // and the earlier list carries on, except that an authorisation processor failure
          // empties the whole search.
          allResults = (await processor.ProcessAsync(allResults, context)).ToList();
        }
        catch (Exception ex)
        {
          _traceLog.Error<SearchService>($"Processor {processor.Name} failed: {ex.Message}");
          if (processor is IAuthorizationSearchResultProcessor)
            return new List<ItemDescriptor>();
        }
      }

      // Filtered again because processors may add or replace items. Take comes last, so MaxResults
      // counts only items the user may actually receive.
      return allResults
        .Where(r => r.Item is not null)
        .Where(r => CanReturnItem(r.Item, context, foundBelowRoots))
        .Select(r => Describe(r.Item))
        .Take(context.MaxResults)
        .ToList();
    }

    private static ItemDescriptor Describe(ContractRow item) => item.ToWireDescriptor();

    /// <summary>
    /// The registration must exist, its store id must equal the request ordinally, and the locale
    /// must be non-blank. When the backend declares no locale list, the ?? true accepts any locale.
    /// Every other case throws ArgumentException.
    /// </summary>
    internal static void RequireScope(Func<string, ContentStoreRegistration> findRegistration, string store, string locale)
    {
      EmbeddingRepository.ValidateStore(store);
      var registration = findRegistration(store);
      if (registration is not null
        && string.Equals(registration.Store.Id, store, StringComparison.Ordinal)
        && !string.IsNullOrWhiteSpace(locale)
        && (registration.GetCapability<IContentBackendDeclaration>()?.Locales?
          .Any(x => x is not null && string.Equals(x.Code, locale, StringComparison.Ordinal)) ?? true))
      {
        return;
      }

      throw new ArgumentException("An explicit registered content store and supported locale are required.");
    }

    /// <summary>
    /// Same rule against the registry: the store must appear in Stores, and a store that resolves
    /// to no locale list accepts any non-blank locale.
    /// </summary>
    internal static void RequireScope(IContentStores stores, string store, string locale)
    {
      if (stores is null) throw new ArgumentNullException(nameof(stores));
      EmbeddingRepository.ValidateStore(store);
      if (stores.Stores?.Any(candidate => candidate is not null && string.Equals(candidate.Id, store, StringComparison.Ordinal)) == true
        && !string.IsNullOrWhiteSpace(locale)
        && (stores.Resolve(store)?.Locales?
          .Any(x => x is not null && string.Equals(x.Code, locale, StringComparison.Ordinal)) ?? true))
      {
        return;
      }

      throw new ArgumentException("An explicit registered content store and supported locale are required.");
    }

    /// <summary>Reads the context item named by the descriptor from its store and re-checks
    /// read authorisation as the effective user. Returns null if the descriptor has no id,
    /// the store misses, or authorisation fails. The input descriptor is treated as an
    /// untrusted identifier; the returned item is the server-qualified row.</summary>
    private ContentItemDescriptor ReadContextItem(ItemDescriptor contextItem, string effectiveUserName)
    {
      // Guid.Empty counts as no id, so a descriptor without a real id yields no context item.
      if (contextItem == null || !contextItem.TryGetId(out var itemId) || itemId == Guid.Empty)
        return null;

      // The descriptor's version is part of the coordinate, so a version missing from the store
      // yields null.
      var coordinate = _reads.CoordinateAt(contextItem.Database, itemId, contextItem.Language, contextItem.Version);
      var stub = _reads.DescribeAt(coordinate);
      if (stub is null)
        return null;
      var item = new ContractRow(stub, _reads.PersistedVersionOf(stub).GetValueOrDefault());
      // A null answer from MayReadAs counts as denied.
      if (!ContractAccess.MayReadAs(item.StoreId, item.ItemId, item.Locale, effectiveUserName).GetValueOrDefault())
        return null;
      return ContractGatedReads.DescriptorOf(item);
    }

    private async Task<SearchContext> BuildSearchContextAsync(
      ContentItemDescriptor contextItem,
      string index,
      string query,
      string[] rootItemIds,
      int maxResults,
      bool skipValidation,
      bool nameOnly,
      string databaseName,
      string languageName,
      string effectiveUserName)
    {
      // MaxResults is clamped so that 0 or -5 become 1, and a null index becomes "master".
      var context = new SearchContext
      {
        ContextItem = contextItem,
        Index = index ?? "master",
        OriginalQuery = query,
        Query = query,
        RootItemIds = rootItemIds,
        MaxResults = Math.Max(1, maxResults),
        SkipValidation = skipValidation,
        NameOnly = nameOnly,
        DatabaseName = databaseName,
        LanguageName = languageName,
        EffectiveUserName = effectiveUserName,
        Reads = _reads
      };

      // Given "news|template:{A},bad", Query becomes "news" and TemplateIds holds A alone, since
      // unparseable ids are dropped. With two markers, Split gives three parts, so the query stays
      // whole and no template filter applies.
      if (query.Contains("|template:"))
      {
        var parts = query.Split(new[] { "|template:" }, StringSplitOptions.None);
        if (parts.Length == 2)
        {
          context.Query = parts[0];
          var templateIds = parts[1].Split(',');
          context.TemplateIds = templateIds
            .Select(id => Guid.TryParse(id, out var templateId) ? templateId : (Guid?)null)
            .Where(id => id.HasValue)
            .Select(id => id.Value)
            .ToList();
        }
      }
      // Default the media root scope from the store's own direct roots when the caller
      // did not supply one; with no such roots the search returns an empty list.
      // Only for the media index.
      if ((rootItemIds == null || rootItemIds.Length == 0)
        && string.Equals(context.Index, "media", StringComparison.OrdinalIgnoreCase))
      {
        // Only Media-kind roots in this same store count. Their ids are formatted braced so that
        // they parse back as GUIDs below.
        var mediaStoreId = ContractBrowseTree.StoreIdNamed(databaseName);
        var mediaRoots = await context.Reads.RootsOfAsync(mediaStoreId);
        var mediaRootIds = mediaRoots is null
          ? null
          : mediaRoots
              .Where(root => root.Kind == ContentBrowseRootKind.Media
                && string.Equals(root.Reference.StoreId, mediaStoreId, StringComparison.Ordinal))
              .Select(root => root.Reference.ItemId.Braced())
              .ToArray();
        rootItemIds = mediaRootIds;
        if (rootItemIds == null || rootItemIds.Length == 0)
        {
          context.RootAuthorizationFailed = true;
          return context;
        }
        context.RootItemIds = rootItemIds;
      }
      // One unparseable root id fails the whole search rather than being dropped.
      if (rootItemIds != null && rootItemIds.Length > 0)
      {
        if (rootItemIds.Any(id => !Guid.TryParse(id, out _)))
        {
          context.RootAuthorizationFailed = true;
          return context;
        }

        context.RootGuids = rootItemIds.Select(Guid.Parse).ToList();
        // Each root is described in the requested store and locale. A missing, off-scope or
        // unreadable root fails the search and clears RootItems, so no partial scope survives.
        context.RootItems = context.RootGuids
          .Select(g => context.Reads.Describe(databaseName, g, languageName))
          .ToList();
        if (context.RootItems.Any(item => item is null
          || !string.Equals(item.StoreId, databaseName, StringComparison.Ordinal)
          || !string.Equals(item.Locale, languageName, StringComparison.Ordinal)
          || !ContractAccess.MayReadAs(item.StoreId, item.ItemId, item.Locale, effectiveUserName).GetValueOrDefault()))
        {
          context.RootAuthorizationFailed = true;
          context.RootItems = new List<ContractRow>();
        }
      }

      return context;
    }

    /// <summary>
    /// Any provider exception is logged and becomes an empty list, so one broken provider cannot
    /// abort Task.WhenAll.
    /// </summary>
    private async Task<IList<SearchResult>> ExecuteProviderSafelyAsync(ISearchProvider provider, SearchContext context)
    {
      try { return await provider.SearchAsync(context); }
      catch (Exception ex)
      {
        _traceLog.Error<SearchService>($"Provider {provider.Name} failed: {ex.Message}");
        return new List<SearchResult>();
      }
    }

    /// <summary>
    /// Trusts a provider's FoundBelowRoot only when it names one of the requested roots and the
    /// result's ItemId equals its row's ItemId. With no roots the set stays empty, and no shortcut
    /// applies.
    /// </summary>
    internal static HashSet<Guid> FoundBelowRequestedRoots(IEnumerable<SearchResult> results, SearchContext context)
    {
      var found = new HashSet<Guid>();
      if (results is null || context?.RootItems is null || context.RootItems.Count == 0)
        return found;
      var rootIds = new HashSet<Guid>(context.RootItems.Where(root => root is not null).Select(root => root.ItemId));
      foreach (var result in results)
      {
        // The property pattern binds the root id only when FoundBelowRoot has a value; results
        // without one are skipped.
        if (result?.Item is null || result.FoundBelowRoot is not { } below || !rootIds.Contains(below))
          continue;

        if (result.ItemId == result.Item.ItemId)
          found.Add(result.ItemId);
      }
      return found;
    }

    /// <summary>
    /// Checks, in order, store and locale, then template, then root scope, and returns false at the
    /// first miss.
    /// </summary>
    private static bool MatchesFinalFilters(ContractRow item, SearchContext context, ISet<Guid> foundBelowRoots)
    {
      if (item is null
        || !string.Equals(item.StoreId, context.DatabaseName, StringComparison.Ordinal)
        || !string.Equals(item.Locale, context.LanguageName, StringComparison.Ordinal))
        return false;

      // An item passes if its type is, or inherits from, any one of the requested templates. An
      // empty TemplateIds list applies no template filter.
      if (context.TemplateIds is { Count: > 0 } && !context.TemplateIds.Any(t =>
        context.Reads.IsOrInherits(item.StoreId, item.Stub.Type, t)))
      {
        return false;
      }

      if (context.RootItems != null && context.RootItems.Count > 0)
      {
        // A recorded provider claim skips the IsAtOrBelow tree walk; otherwise the item must sit
        // at or below at least one root.
        if (foundBelowRoots != null && foundBelowRoots.Contains(item.ItemId))
          return true;

        return context.RootItems.Any(root => root is not null
          && context.Reads.IsAtOrBelow(item.StoreId, item.ItemId, root.ItemId));
      }

      return true;
    }

    /// <summary>
    /// Scope filters run before the access check, so MayReadAs is called only for in-scope items,
    /// and a null answer denies the item.
    /// </summary>
    private static bool CanReturnItem(ContractRow item, SearchContext context, ISet<Guid> foundBelowRoots = null)
    {
      if (!MatchesFinalFilters(item, context, foundBelowRoots))
        return false;
      return ContractAccess.MayReadAs(item.StoreId, item.ItemId, item.Locale, context.EffectiveUserName).GetValueOrDefault();
    }

    /// <summary>
    /// Returns null for a missing, unauthenticated or blank-named subject, and for any name whose
    /// part after the last backslash is "anonymous" in any case, such as "extranet\Anonymous".
    /// Otherwise it returns the trimmed full qualified name.
    /// </summary>
    private static string CaptureEffectiveUserName()
    {
      ContentSubject subject = ContentSubjects.DescribeAmbient();
      if (subject is null || !subject.IsAuthenticated || string.IsNullOrWhiteSpace(subject.UserName))
        return null;
      var qualified = subject.UserName.Trim();
      var separator = qualified.LastIndexOf('\\');
      var accountName = separator < 0 ? qualified : qualified[(separator + 1)..];
      return string.Equals(accountName, "anonymous", StringComparison.OrdinalIgnoreCase)
        ? null
        : qualified;
    }
  }
}
