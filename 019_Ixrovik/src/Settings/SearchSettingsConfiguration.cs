/*
 * Reads the search and embeddings settings: model items referenced by field, and numeric tuning
 * values with fixed defaults. The provider item is reached in two hops, from this item's model
 * reference to that model item's Provider field.
 */
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.Settings
{
	public class SearchSettingsConfiguration : SettingsConfiguration
	{
		public SearchSettingsConfiguration(Item searchSettingsItem, Language currentLanguage, ITraceLog traceLog)
			: base(searchSettingsItem, currentLanguage, traceLog)
		{
		}

		public Item GetEmbeddingsModelItem() => GetItemReference("Embeddings Model");

		public Item GetValidationModelItem() => GetItemReference("Validation Model");

		/// <summary>
		/// Unlike the getters below, a stored zero or negative count is returned as is; only empty
		/// or non-numeric text gives 768.
		/// </summary>
		public int GetEmbeddingsDimensions() => GetIntValue("Dimensions", 768);

		public int GetConcurrentEmbeddingsRequests()
		{
			var value = GetIntValue("Concurrent Embeddings Requests", 5);
			return value > 0 ? value : 5;
		}

		public int GetInputsPerEmbeddingsRequest()
		{
			var value = GetIntValue("Inputs Per Embeddings Request", 50);
			return value > 0 ? value : 50;
		}

		public int GetEmbeddingsMaxInputTokens()
		{
			var value = GetIntValue("Max Input Tokens", 8100);
			return value > 0 ? value : 8100;
		}

		public Item GetEmbeddingsProviderItem()
		{
			var modelItem = GetEmbeddingsModelItem();
			if (modelItem == null)
				return null;

			var providerId = SettingsFieldReader.GetFieldValue(modelItem, "Provider", CurrentLanguage);
			if (string.IsNullOrEmpty(providerId))
				return null;

			try
			{
				// A Provider value that does not parse as an ID gives null.
				if (ID.TryParse(providerId, out var id))
				{
					return SettingsItem.Database.GetItem(id);
				}
			}
			catch
			{
				// continue to return null
			}

			return null;
		}
	}
}
