/*
 * Streams tree indicator results for a set of items to a caller-supplied writeChunk delegate.
 * Active providers come from the definition service and can be filtered by ID. Each provider then
 * runs concurrently and pushes per-item results through a shared callback. The output opens with a
 * providers chunk and closes with a complete chunk, with indicator chunks in between in whatever
 * order providers produce them. LoadItems turns ID strings into items to feed the stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Pipelines;

namespace Ixrovik.TreeIndicators
{
	public class IndicatorService
	{
		private readonly IndicatorDefinitionService _definitionService;
		private readonly ITraceLog _traceLog;

		public IndicatorService(
			IndicatorDefinitionService definitionService,
			ITraceLog traceLog)
		{
			_definitionService = definitionService ?? throw new ArgumentNullException(nameof(definitionService));
			_traceLog = traceLog;
		}

		/// <summary>
		/// Each call goes back to the definition service, which re-reads the configuration items,
		/// so provider lists are not held here between calls.
		/// </summary>
		private IEnumerable<IIndicatorProvider> GetProviderInstances()
		{
			return _definitionService.GetConfiguredProviders();
		}

		public IEnumerable<IndicatorProviderInfo> GetProviders()
		{
			return GetProviderInstances()
				.OrderBy(p => p.Priority)
				.Select(p => new IndicatorProviderInfo
				{
					Id = p.Id,
					Label = p.Label,
					Icon = p.Icon,
					Priority = p.Priority
				});
		}

		public IEnumerable<IIndicatorProvider> GetActiveProviders(string[] providerIds)
		{
			var allProviders = GetProviderInstances();

			// A null or empty providerIds array means no filter, so every configured provider is
			// returned.
			if (providerIds == null || providerIds.Length == 0)
			{
				// No filter - use all providers
				return allProviders.OrderBy(p => p.Priority);
			}

			// Matching is case-insensitive, and requested IDs that match no provider are ignored;
			// ["a","zz"] against providers with Ids A and B yields only A. If nothing matches, the
			// stream sends an empty providers chunk and then complete.
			var idSet = new HashSet<string>(providerIds, StringComparer.OrdinalIgnoreCase);
			return allProviders.Where(p => idSet.Contains(p.Id)).OrderBy(p => p.Priority);
		}

		public async Task GetIndicatorsStreamAsync(
			IEnumerable<Item> items,
			string[] providerIds,
			Language language,
			Func<object, Task> writeChunk,
			IndicatorContext context = null)
		{
			// Materialized once so every provider shares the same list and a lazy source such as
			// LoadItems is enumerated only once.
			var itemList = items.ToList();
			var activeProviders = GetActiveProviders(providerIds).ToList();

			// Emit initial providers chunk
			await writeChunk(new IndicatorProvidersChunk
			{
				Type = "providers",
				Data = activeProviders.Select(p => new IndicatorProviderInfo
				{
					Id = p.Id,
					Label = p.Label,
					Icon = p.Icon,
					Priority = p.Priority
				}).ToList()
			});

			// With no items or no matching providers, the client still receives the providers
			// chunk followed by a complete chunk, so it sees the stream end.
			if (itemList.Count == 0 || activeProviders.Count == 0)
			{
				await writeChunk(new IndicatorCompleteChunk { Type = "complete" });
				return;
			}

			// Semaphore for serializing writes to response stream
			var writeLock = new SemaphoreSlim(1, 1);

			// Run providers concurrently with object-level streaming
			var providerTasks = activeProviders.Select(async provider =>
			{
				try
				{
					await provider.GetIndicatorsAsync(
						itemList,
						language,
						async (result) =>
						{
							// Results without a Severity are dropped rather than sent.
							if (result == null || result.Severity == null) return;

							// Providers call back concurrently, so each write waits on the
							// one-slot semaphore. Releasing in finally keeps a failed write from
							// blocking every later one.
							await writeLock.WaitAsync();
							try
							{
								await writeChunk(new IndicatorResultChunk
								{
									Type = "indicator",
									ProviderId = provider.Id,
									ItemId = result.ItemId.ToString(),
									Data = new IndicatorResultData
									{
										Severity = result.Severity,
										Tooltip = result.Tooltip,
										CustomIcon = result.CustomIcon,
										Count = result.Count
									}
								});
							}
							finally
							{
								writeLock.Release();
							}
						},
						context);
				}
				catch (Exception ex)
				{
					// A failing provider is logged and swallowed, so the other providers continue
					// and the complete chunk is still sent. Results it already streamed remain
					// sent.
					_traceLog.Error<IndicatorService>("Error in indicator provider " + provider.Id + ": " + ex.Message, ex);
				}
			});

			await Task.WhenAll(providerTasks);

			// Emit completion
			await writeChunk(new IndicatorCompleteChunk { Type = "complete" });
		}

		/// <summary>
		/// Loads Sitecore items from a list of item ID strings.
		/// </summary>
		public IEnumerable<Item> LoadItems(IEnumerable<string> itemIds, string languageCode, Sitecore.Data.Database database = null)
		{
			var db = database ?? Sitecore.Configuration.Factory.GetDatabase("master");
			// A null languageCode falls back to en. Strings that do not parse as IDs, and IDs for
			// which GetItem returns null, are skipped silently. Items are yielded lazily, so
			// database reads happen only as the caller enumerates.
			var language = Sitecore.Globalization.Language.Parse(languageCode ?? "en");

			foreach (var idString in itemIds)
			{
				Sitecore.Data.ID id;
				if (Sitecore.Data.ID.TryParse(idString, out id))
				{
					var item = db.GetItem(id, language);
					if (item != null)
					{
						yield return item;
					}
				}
			}
		}
	}

	/// <summary>
	/// Stream chunk types.
	/// </summary>
	[PreserveNames]
	public class IndicatorStreamChunk
	{
		/// <summary>
		/// Discriminator the client reads: the stream above writes providers, indicator or
		/// complete.
		/// </summary>
		public string Type { get; set; }
	}

	[PreserveNames]
	public class IndicatorProvidersChunk : IndicatorStreamChunk
	{
		public List<IndicatorProviderInfo> Data { get; set; }
	}

	[PreserveNames]
	public class IndicatorResultChunk : IndicatorStreamChunk
	{
		public string ProviderId { get; set; }
		public string ItemId { get; set; }
		public IndicatorResultData Data { get; set; }
	}

	[PreserveNames]
	public class IndicatorResultData
	{
		public string Severity { get; set; }
		public string Tooltip { get; set; }
		public string CustomIcon { get; set; }
		public int? Count { get; set; }
	}

	[PreserveNames]
	public class IndicatorCompleteChunk : IndicatorStreamChunk
	{
	}

	[PreserveNames]
	public class IndicatorErrorChunk : IndicatorStreamChunk
	{
		public string Message { get; set; }
	}
}
