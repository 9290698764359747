/*
 * Serves as the base for component providers: every placeholder and component operation is a
 * virtual member that throws NotImplementedException until a derived provider overrides it, except
 * GetSharedComponentTarget, which answers null. GetRichTextProfile finds a rich-text profile item
 * in the "core" store by Guid, by path, or by a "query:" selection from the store root. The
 * protected helpers give derived providers a datasource deep copy at exact versions and
 * sibling-aware numbered naming. The optional extensions from the constructor are the only state,
 * and only GetRichTextProfile reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Hosting;
using Ixrovik.Operations;

namespace Ixrovik.ComponentProviders
{
	/// <summary>
	/// The abstract provider. Everything is routed through contract-owned
	/// component datasource reads and explicit operation writes.
	/// </summary>
	public abstract class ComponentProviderBase : IComponentsProvider
	{
		/// <summary>
		/// May be null; GetRichTextProfile then uses ContractComponentReads.Extensions instead.
		/// </summary>
		readonly IContentExtensions _operationExtensions;

		protected ComponentProviderBase(IContentExtensions operationExtensions = null)
		{
			_operationExtensions = operationExtensions;
		}

		/// <summary>
		/// A provider that does not override one of these members throws when it is called, so
		/// callers can only use the operations the concrete provider supplies.
		/// </summary>
		public virtual IList<ComponentType> GetInsertOptions(GetInsertOptionsRequest request)
		{
            throw new NotImplementedException();
		}

		public virtual Task<ComponentData> CreateComponent(string placeholderKey, int placeholderIndex, Guid componentTypeId, string id, string name, bool addToSharedLayout = false)
		{
			throw new NotImplementedException();
		}

		public virtual ComponentData GetComponent(string id)
		{
			throw new NotImplementedException();
		}

		public virtual Task<RestoreComponentData> DeleteComponent(string componentId, bool deleteSharedDatasources = false)
		{
			throw new NotImplementedException();
		}

		public virtual Task RestoreComponent(string componentId, RestoreComponentData restoreComponentData)
		{
			throw new NotImplementedException();
		}

		public virtual Task<string> MoveComponent(string componentId, string targetPlaceholderKey, int targetIndex)
		{
			throw new NotImplementedException();
		}

		public virtual List<string> GetRootPlaceholders()
		{
			throw new NotImplementedException();
		}

		public virtual List<string> GetPlaceholders(string componentId)
		{
			throw new NotImplementedException();
		}

		public virtual List<ComponentData> GetComponents(string placeholderKey)
		{
			throw new NotImplementedException();
		}

		public virtual bool IsValidPlaceholder(string functionArgsPlaceholder)
		{
			throw new NotImplementedException();
		}

        public virtual ComponentData GetParentComponent(string componentId)
		{
            throw new NotImplementedException();
        }

        public virtual Task<ComponentData> DuplicateComponent(string componentId, Dictionary<string, string> idMap)
		{
			throw new NotImplementedException();
		}

        public virtual Task<ComponentData> RenameComponent(string componentId, string newName)
        {
            throw new NotImplementedException();
        }

        public virtual Task<ComponentData> UpdateRenderingParameters(string componentId, Dictionary<string, string> parameters)
        {
            throw new NotImplementedException();
        }

        public virtual Task<ComponentData> UpdateRenderingRules(string componentId, string rulesJson, string rawRulesXml = null)
        {
            throw new NotImplementedException();
        }

        public virtual Task<ComponentData> LinkComponent(ContentItemReference component, string placeholderKey, int placeholderIndex)
        {
            throw new NotImplementedException();
        }

        public virtual ComponentData GetParentComponentFromPlaceholder(string functionArgsPlaceholder)
        {
            throw new NotImplementedException();
        }

        public virtual PlaceholderSettings GetPlaceholderSettings(string placeholderKey)
        {
            throw new NotImplementedException();
        }

        public virtual ComponentsProviderSettings GetComponentsProviderSettings()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Answers null instead of throwing, so a provider without an override reports that the
        /// component has no shared target.
        /// </summary>
        public virtual SharedComponentTargetInfo GetSharedComponentTarget(string componentId)
        {
            return null;
        }

        public virtual Task<ComponentData> ConvertToShared(string componentId, string targetFolderId)
        {
            // The message names the concrete provider type through GetType().
            throw new NotImplementedException(GetType().Name + " does not implement ConvertToShared");
        }

        public virtual ContentItemReference GetRichTextProfile(string profile)
        {
            // A null or empty profile falls back to the host's "HtmlEditor.DefaultProfile"
            // setting.
            if (string.IsNullOrEmpty(profile))
            {
                profile = HostSettings.GetSetting("HtmlEditor.DefaultProfile");
            }

            string storeId = ContractComponentReads.StoreIdNamed("core");

            // Without a store named "core" no lookup is tried and the result is null.
            if (storeId == null)
            {
                return null;
            }

            ContentItemDescriptor richTextProfile;
            Guid parsedProfile;

            // Text that parses as a Guid is looked up by id; any other text, including a "query:"
            // one, is first tried as an item path.
            if (Guid.TryParse(profile, out parsedProfile))
            {
                richTextProfile = ContractComponentReads.Describe(storeId, parsedProfile);
            }
            else
            {
                richTextProfile = ContractComponentReads.ItemAtPath(storeId, profile);
            }

            if (richTextProfile == null)
            {
                // The root comes from the supplied extensions, or from the contract's when none
                // were supplied; if the supplied ones give no root, the contract's extensions are
                // asked as a second try.
                string root = StorePlaces.Of(_operationExtensions ?? ContractComponentReads.Extensions, storeId, StorePlace.Root) ?? (_operationExtensions == null ? null : StorePlaces.Of(ContractComponentReads.Extensions, storeId, StorePlace.Root));
                // Only a profile starting with "query:" gets this fallback, and only when a root
                // was found; the text after the prefix is run against the root item.
                if (profile != null && profile.StartsWith("query:") && root != null)
                {
                    richTextProfile = ContractComponentReads.FirstSelected(_operationExtensions, ContractComponentReads.ItemAtPath(storeId, root), profile.Substring("query:".Length));
                }
            }

            return ContentItemReferences.ToContentItemReference(richTextProfile);
        }

        protected ContentItemDescriptor CopyDeep(ContentItemDescriptor item, ContentItemDescriptor targetItem, string name, Dictionary<string, string> idMap)
        {
            IContentStores stores = ContractComponentReads.Stores;
            // The backend must be resolved before the coordinates, because both exact coordinates
            // come from it.
            ContentBackend backend = EditorContractMutations.BackendFor(stores, item.StoreId, "component datasource copy");
            ContentRef sourceCoordinate = EditorContractMutations.ExactCoordinate(backend, item.StoreId, item.Id, item.LanguageName, item.Version);
            ContentRef targetParentCoordinate = EditorContractMutations.ExactCoordinate(backend, targetItem.StoreId, targetItem.Id, targetItem.LanguageName, targetItem.Version);
            // Source and target must both exist at an exact version, or the method throws before
            // anything is copied.
            if (sourceCoordinate == null || targetParentCoordinate == null)
            {
                throw new ContentWriteUnavailableException("The store " + item.StoreId + " serves no exact version of the component datasource copy's source or of its target; nothing was copied.", null);
            }

            // The idMap is passed through to the copy; the result is then described again at the
            // persisted form of the copy's version.
            ContentRef copy = EditorContractMutations.CopyWithIdentities(backend, sourceCoordinate, targetParentCoordinate, name, idMap, "component datasource copy");
            return ContractComponentReads.Describe(copy.StoreId, copy.ItemId, copy.Locale, backend.Editable.PersistedVersionOf(copy.Version));
        }

        protected string CreateUniqueItemName(string name, ContentItemDescriptor targetItem)
        {
            // Example: name "Hero 2" under children "Hero", "Hero 3" and "Other" trims to "Hero";
            // MatchesName scores them 1, 3 and 0, so the maximum is 3 and the result is "Hero 4".
            // With no children the result is "Hero 1".
            string nameWithoutNumber = TrimName(name);
            IReadOnlyList<ContentItemDescriptor> children = ContractComponentReads.Children(targetItem);
            int maxNumber = children.Any() ? children.Max(x => MatchesName(x.Name, nameWithoutNumber)) : 0;
            name = nameWithoutNumber + " " + (maxNumber + 1);

            return name;
        }

        static string TrimName(string itemName)
        {
            // Whatever follows the last space is dropped, numeric or not, so "Big Hero" trims to
            // "Big".
            int index = itemName.LastIndexOf(' ');
            if (index < 0)
            {
                return itemName;
            }

            return itemName.Substring(0, index).Trim();
        }

        static int MatchesName(string itemName, string name)
        {
            int index = itemName.LastIndexOf(' ');
            // With no space, or a space only at the start, a name counts as 1 on an exact match,
            // so an unnumbered "Hero" makes the next name "Hero 2".
            if (index <= 0)
            {
                return itemName == name ? 1 : 0;
            }

            string newName = itemName.Substring(0, index).Trim();

            if (newName != name)
            {
                return 0;
            }

            int nameNumber;

            // A suffix that is not an integer, such as "Hero Banner", scores 0 and does not raise
            // the maximum.
            if (int.TryParse(itemName.Substring(index + 1), out nameNumber))
            {
                return nameNumber;
            }

            return 0;
        }

        protected string GetThumbnailUrl(ContentItemDescriptor renderingItem)
		{
			return Helper.GetItemThumbnailUrl(renderingItem);
		}
	}
}
