using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data;
using Sitecore.Diagnostics;

namespace Ixrovik.TreeIndicators
{
	/// <summary>
	/// Resolves configured indicator providers from Sitecore items under
	/// /sitecore/system/Ixrovik/System/Tree Indicators and /sitecore/system/Ixrovik/Settings/Tree Indicators.
	/// </summary>
	public class IndicatorDefinitionService
	{
		private readonly ITraceLog _traceLog;
		private readonly IEnumerable<IIndicatorProvider> _availableProviders;

		private const string SystemIndicatorsPath = "/sitecore/system/Ixrovik/System/Tree Indicators";
		private const string SettingsIndicatorsPath = "/sitecore/system/Ixrovik/Settings/Tree Indicators";

		public const string ProviderTypeFieldName = "Provider Type";
		public const string EnabledFieldName = "Enabled";

		public IndicatorDefinitionService(
			ITraceLog traceLog,
			IEnumerable<IIndicatorProvider> availableProviders)
		{
			_traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
			_availableProviders = availableProviders ?? throw new ArgumentNullException(nameof(availableProviders));
		}

		/// <summary>
		/// Returns configured indicator providers ordered by Priority.
		/// Merges provider instances from both the system and settings paths.
		/// Settings overrides system where item names match.
		/// </summary>
		public IEnumerable<IIndicatorProvider> GetConfiguredProviders(Sitecore.Data.Database database = null)
		{
			// Items are read and providers are created on every call, and nothing is cached here.
			// Without a database argument the master database is used.
			var db = database ?? Sitecore.Data.Database.GetDatabase("master");
			// Keyed by item name ignoring case. A settings item named like a system item replaces
			// it, and a later sibling with the same name replaces an earlier one.
			var merged = new Dictionary<string, IIndicatorProvider>(StringComparer.OrdinalIgnoreCase);

			// Load system config first (defaults)
			var systemItem = db.GetItem(SystemIndicatorsPath);
			if (systemItem != null)
			{
				foreach (Sitecore.Data.Items.Item configItem in systemItem.Children)
				{
					var provider = CreateProviderFromItem(configItem);
					if (provider != null)
					{
						merged[configItem.Name] = provider;
					}
				}
			}

			// Load settings config (overrides system for matching names)
			var settingsItem = db.GetItem(SettingsIndicatorsPath);
			if (settingsItem != null)
			{
				foreach (Sitecore.Data.Items.Item configItem in settingsItem.Children)
				{
					var provider = CreateProviderFromItem(configItem);
					// A disabled or unresolvable settings item leaves the system entry of the same
					// name in place rather than removing it.
					if (provider != null)
					{
						merged[configItem.Name] = provider;
					}
				}
			}

			// Ties in Priority keep merge order, because OrderBy is stable.
			return merged.Values.OrderBy(p => p.Priority);
		}

		private IIndicatorProvider CreateProviderFromItem(Sitecore.Data.Items.Item configItem)
		{
			if (configItem == null) return null;

			// Check if disabled
			var enabled = configItem[EnabledFieldName];
			// A blank Enabled field counts as enabled. Any value other than "1", such as "0" or
			// "true", disables the item.
			if (!string.IsNullOrEmpty(enabled) && enabled != "1")
			{
				return null;
			}

			var providerType = configItem[ProviderTypeFieldName]?.ToLowerInvariant()?.Trim();
			if (string.IsNullOrEmpty(providerType))
			{
				_traceLog.Warn<IndicatorDefinitionService>("Indicator item '" + configItem.Paths.FullPath + "' has no Provider Type specified");
				return null;
			}

			// A failing provider is logged and skipped so the remaining items still load.
			try
			{
				return CreateProviderByType(providerType, configItem);
			}
			catch (Exception ex)
			{
				_traceLog.Error<IndicatorDefinitionService>("Failed to create indicator provider '" + providerType + "' from item '" +
								configItem.Paths.FullPath + "': " + ex.Message, ex);
				return null;
			}
		}

		private IIndicatorProvider CreateProviderByType(string providerType, Sitecore.Data.Items.Item configItem)
		{
			// Find matching provider by type identifier
			var matchingProvider = _availableProviders
				.FirstOrDefault(p => string.Equals(p.ProviderType, providerType, StringComparison.OrdinalIgnoreCase));

			// If several registered providers share a type, the first one wins. The registered
			// instance acts as a factory, and Create produces the provider configured by this
			// item.
			if (matchingProvider == null)
			{
				_traceLog.Warn<IndicatorDefinitionService>("Unknown provider type '" + providerType + "' in item '" + configItem.Paths.FullPath + "'");
				return null;
			}

			// Create a new instance with configuration from the Sitecore item
			return matchingProvider.Create(configItem);
		}
	}
}
