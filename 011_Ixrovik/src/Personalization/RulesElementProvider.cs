/*
 * Fetches the personalization rule elements for a content database. It maps the database to a
 * store, resolves that store's backend and the store's rule-elements extension, then asks the
 * extension for elements in the backend's default locale. A blank database name, an unresolved
 * backend, a blank default locale or a missing extension each give an empty list.
 */
using Ixrovik.DependencyInjection;
using Ixrovik.Hosting;

namespace Ixrovik.Personalization;

public class RulesElementProvider
{
    /// <summary>
    /// The allow-list setting is read on every call and passed to the extension unchanged; it is an
    /// empty string when unset.
    /// </summary>
    private const string ActionAllowListSetting = "Ixrovik.Personalization.RenderingActionAllowList";

    private static readonly LocatedOnce<Content.Contracts.IContentExtensions>
        Located = new LocatedOnce<Content.Contracts.IContentExtensions>();

    /// <summary>
    /// The setter replaces the value held in Located. ElementsOf reads through this property on
    /// every call, so a replacement takes effect immediately.
    /// </summary>
    public static Content.Contracts.IContentExtensions Extensions { get => Located.Value; set => Located.Value = value; }

    public async Task<List<RuleElementDto>> GetElementsAsync(string databaseName)
    {
        if (string.IsNullOrWhiteSpace(databaseName))
        {
            return new List<RuleElementDto>();
        }

        string storeId = Operations.ContractBrowseTree.StoreIdNamed(databaseName);
        Content.Contracts.ContentBackend backend = BackendOf(storeId);
        if (backend == null || string.IsNullOrWhiteSpace(backend.DefaultLocale))
        {
            return new List<RuleElementDto>();
        }

        Ixrovik.Extensions.Personalization.IPersonalizationRuleElementsExtension source = ElementsOf(storeId);
        if (source == null)
        {
            return new List<RuleElementDto>();
        }

        // The access predicate treats a null from MayReadInStoreDefault as no read access. A
        // default cancellation token is passed, so the call cannot be cancelled from here.
        return await source.GetElementsAsync(
            backend.DefaultLocale,
            HostSettings.GetSetting(ActionAllowListSetting, string.Empty),
            id => Operations.ContractAccess.MayReadInStoreDefault(storeId, id, null) ?? false,
            default).ConfigureAwait(false);
    }

    private static Content.Contracts.ContentBackend BackendOf(string storeId)
    {
        if (string.IsNullOrWhiteSpace(storeId))
        {
            return null;
        }

        try
        {
            // A missing Stores, or any exception during resolution, returns null, which
            // GetElementsAsync turns into an empty list.
            return Operations.ContractBrowseTree.Stores?.Resolve(storeId);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Shares ElementsOf with GetElementsAsync, so it is true only when an extension is found for
    /// the given store id.
    /// </summary>
    public static bool OffersElements(string storeId)
        => !string.IsNullOrWhiteSpace(storeId) && ElementsOf(storeId) != null;

    private static Ixrovik.Extensions.Personalization.IPersonalizationRuleElementsExtension ElementsOf(string storeId)
    {
        try
        {
            return Extensions?.Of<Ixrovik.Extensions.Personalization.IPersonalizationRuleElementsExtension>(storeId);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
