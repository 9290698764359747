using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.AiSearch.Providers;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.SecurityModel;
using HtmlAgilityPack;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using OpenXmlHyperlink = DocumentFormat.OpenXml.Wordprocessing.Hyperlink;
using OpenXmlTable = DocumentFormat.OpenXml.Wordprocessing.Table;
using OpenXmlTableCell = DocumentFormat.OpenXml.Wordprocessing.TableCell;
using OpenXmlTableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;
using OpenXmlRun = DocumentFormat.OpenXml.Wordprocessing.Run;
using OpenXmlParagraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using OpenXmlText = DocumentFormat.OpenXml.Wordprocessing.Text;
using OpenXmlBold = DocumentFormat.OpenXml.Wordprocessing.Bold;
using OpenXmlItalic = DocumentFormat.OpenXml.Wordprocessing.Italic;
using OpenXmlUnderline = DocumentFormat.OpenXml.Wordprocessing.Underline;

namespace Ixrovik.Search
{
	/// <summary>
	/// Background job state for tracking rebuild index jobs.
	/// </summary>
	internal class RebuildJobState
	{
		public JobStatus Status { get; set; }
		public DateTime StartedAt { get; set; }
		public DateTime? CompletedAt { get; set; }
		public string CurrentOperation { get; set; }
		public string ErrorMessage { get; set; }
		public CancellationTokenSource CancellationTokenSource { get; set; }
	}

	/// <summary>
	/// Implementation of IEmbeddingIndexManager for managing embedding index status and rebuilds.
	/// </summary>
	public class EmbeddingIndexManager : IEmbeddingIndexManager
	{
		// Static field to keep a strong reference to the current job
		private static RebuildJobState _currentJob = null;
		/// <summary>
		/// RebuildIndex and the delayed reset both take this lock, so checking for a running job
		/// and replacing _currentJob happen as one step.
		/// </summary>
		private static readonly object _jobLock = new object();

		private readonly IEmbeddingRepository _embeddingRepository;
		private readonly Ixrovik.AiSearch.EmbeddingIndexBuilder _indexBuilder;
		private readonly IxrovikSettings _ixrovikSettings;
		private readonly Ixrovik.AiSearch.Providers.IEmbeddingProviderFactory _providerFactory;

		public EmbeddingIndexManager(
			IEmbeddingRepository embeddingRepository,
			Ixrovik.AiSearch.EmbeddingIndexBuilder indexBuilder,
			IxrovikSettings ixrovikSettings,
			Ixrovik.AiSearch.Providers.IEmbeddingProviderFactory providerFactory)
		{
			_embeddingRepository = embeddingRepository;
			_indexBuilder = indexBuilder;
			_ixrovikSettings = ixrovikSettings;
			_providerFactory = providerFactory;
		}

		/// <summary>
		/// Gets the current status of the embedding index including batches, messages, and latest items.
		/// </summary>
		public async Task<IndexStatus> GetIndexStatusAsync()
		{
			var messages = new List<StatusMessage>();
			var embeddingBatches = new List<EmbeddingBatch>();
			var latestDtos = new List<LatestEmbeddedItem>();
			var indexedItemCount = 0;
			var pendingCount = 0;

			// Check if a rebuild is in progress (either via manager or via background job)
			var importStatus = _indexBuilder.GetImportStatus();
			// Rebuilding is true if this manager's job is running or the index builder reports an
			// import. The batch check below can also set it.
			var isRebuilding = _currentJob?.Status == JobStatus.Running || importStatus.IsImporting;

			// Get indexed item count and pending request count from database.
			try
			{
				// Both counts share one try. If either call fails, any count not yet read stays 0
				// and only one warning is added.
				indexedItemCount = await _embeddingRepository.GetIndexedItemCountAsync();
				pendingCount = await _embeddingRepository.GetPendingRequestCountAsync(null);
			}
			catch (Exception ex)
			{
				messages.Add(new StatusMessage
				{
					Severity = "warning",
					Message = $"Could not get indexed item count: {ex.Message}"
				});
			}

			// Check if embeddings provider is configured
			var database = Sitecore.Data.Database.GetDatabase("master");
			var embeddingsProvider = GetEmbeddingsProviderItem(database);

			// A missing provider is reported as an error but does not end the call. Counts,
			// batches and latest items are still gathered.
			if (embeddingsProvider == null)
			{
				messages.Add(new StatusMessage
				{
					Severity = "error",
					Message = "Embeddings endpoint is not configured. Please configure an embeddings endpoint in Ixrovik settings."
				});
			}

			// Get batches
			try
			{
				var activeBatches = await _indexBuilder.GetActiveBatchesAsync();
				// Provider batch ids, statuses and errors pass through unchanged. Only the
				// creation time is reformatted, to a round-trip ISO 8601 string.
				embeddingBatches = activeBatches.Select(b => new EmbeddingBatch
				{
					Id = b.BatchId,
					Status = b.Status,
					NumberOfItems = b.RequestCount,
					Created = FormatUtcDateTimeForApi(b.CreatedAt),
					ErrorMessage = b.ErrorMessage,
					FirstErrors = b.FirstErrors,
					ErrorCount = b.ErrorCount
				}).ToList();

				// Check if any batches are still processing (including finalizing which is downloading results)
				var hasActiveBatches = activeBatches.Any(b =>
					b.Status == "validating" ||
					b.Status == "in_progress" ||
					b.Status == "finalizing");

				// Provider batches that are still validating, in progress or finalizing mark the
				// index as rebuilding even when this manager started no job.
				if (hasActiveBatches)
				{
					isRebuilding = true;
				}
			}
			catch (Exception ex)
			{
				messages.Add(new StatusMessage
				{
					Severity = "warning",
					Message = $"Could not get batch information: {ex.Message}"
				});
			}

			// Get latest embedded items (join to Sitecore item to get name/path)
			try
			{
				//  Fetch recent item ids from SQL
				var latestItems = new List<LatestEmbeddedItemSeed>();
				// Grouping by item lists each item once, with its newest embedding time. NOLOCK
				// lets this read run alongside writers but may return uncommitted rows.
				using (var conn = CreateConnection())
				using (var cmd = new SqlCommand(@"SELECT TOP (@N) e.ItemID, MAX(e.[DateTime]) AS Created
				FROM [Ixrovik.Embeddings] e WITH (NOLOCK)
				GROUP BY e.ItemID
				ORDER BY MAX(e.[DateTime]) DESC", conn))
				{
					// Caps the list at the 50 most recently embedded items.
					cmd.Parameters.Add(new SqlParameter("@N", SqlDbType.Int)
					{ Value = 50 });

					await conn.OpenAsync();
					using var rdr = await cmd.ExecuteReaderAsync();

					while (await rdr.ReadAsync())
					{
						latestItems.Add(new LatestEmbeddedItemSeed
						{
							ItemId = rdr.GetGuid(0),
							Created = rdr.GetDateTime(1)
						});
					}
				}

				// Items no longer in the master database are still listed, with a null name and
				// path.
				latestDtos = ResolveLatestEmbeddedItems(database, latestItems); // Resolve names/paths from Sitecore DB
			}
			catch (Exception ex)
			{
				messages.Add(new StatusMessage
				{
					Severity = "warning",
					Message = $"Could not fetch latest embeddings: {ex.Message}"
				});
			}

			// Each section fails on its own. The result holds whatever was gathered, plus one
			// message per failed section.
			return new IndexStatus
			{
				NumberOfIndexedItems = indexedItemCount,
				Rebuilding = isRebuilding,
				PendingCount = pendingCount,
				Batches = embeddingBatches,
				LatestEmbeddedItems = latestDtos,
				Messages = messages
			};
		}

		/// <summary>
		/// Starts a background rebuild of the entire index with all items.
		/// Returns immediately without waiting for the rebuild to complete.
		/// </summary>
		public void RebuildIndex()
		{
			lock (_jobLock)
			{
				// Check if a job is already running
				if (_currentJob != null && _currentJob.Status == JobStatus.Running)
				{
					// A call while a job is running is a no-op, and the caller cannot tell it
					// apart from a fresh start.
					return; // Silently return if a job is already running
				}

				// Verify embeddings provider is configured before starting
				var database = Sitecore.Data.Database.GetDatabase("master");
				var embeddingsProvider = GetEmbeddingsProviderItem(database);

				if (embeddingsProvider == null)
				{
					// This throws inside the lock before any new state is created, so a failed
					// check leaves the previous job state in place.
					throw new InvalidOperationException("Embeddings endpoint is not configured. Please configure an embeddings endpoint in Ixrovik settings before rebuilding the index.");
				}

				// Create new job state
				_currentJob = new RebuildJobState
				{
					Status = JobStatus.Running,
					StartedAt = DateTime.UtcNow,
					CancellationTokenSource = new CancellationTokenSource()
				};

				// Start background task with strong reference to job state
				Task.Run(() => ExecuteRebuildJobAsync(_currentJob));
			}
		}

		/// <summary>
		/// Cleans up old batch files in the background (fire-and-forget).
		/// </summary>
		public void CleanupBatches()
		{
			// Fire and forget background task
			Task.Run(async () =>
			{
				// The body runs on a pool thread and every exception is swallowed, so callers
				// never learn whether cleanup happened.
				try
				{
					// Get the embeddings provider and check if it supports batch API
					var database = Sitecore.Data.Database.GetDatabase("master");
					var embeddingsProvider = GetEmbeddingsProviderItem(database);

					if (embeddingsProvider == null)
					{
						return; // No provider configured, nothing to clean
					}

					// Check if provider supports batch API
					try
					{
						// Any failure while reading provider info is treated as no batch support,
						// and the cleanup stops.
						var providerInfo = _indexBuilder?.GetProviderInfo();
						if (providerInfo == null || !providerInfo.SupportsBatchApi)
						{
							return; // Provider doesn't support batch API
						}
					}
					catch
					{
						return; // Can't determine provider capabilities
					}

					// Get the embedding provider and client
					var embeddingProvider = _providerFactory.GetProvider(embeddingsProvider);
					// The client is disposed when the task body ends, after all deletes have been
					// attempted.
					using var client = embeddingProvider.CreateClient(embeddingsProvider);

					// Get batch API client
					var batchApiClient = client as IBatchEmbeddingClient;
					if (batchApiClient == null)
					{
						return; // Client doesn't support batch API
					}

					// Fetch all batches from provider
					var batches = await batchApiClient.ListBatchesAsync(100);

					foreach (var batch in batches)
					{
						// A null status becomes empty and matches neither case, so such batches
						// are kept. Lowercasing lets "Completed" and "completed" both qualify.
						var status = (batch.Status ?? string.Empty).ToLowerInvariant();

						// Only delete completed or failed batches
						if (status == "completed" || status == "failed")
						{
							// Delete files first
							try
							{
								// A throw here skips the remaining deletes for this batch only.
								// The batch record is then kept, so a later cleanup lists it and
								// tries again.
								await batchApiClient.DeleteFileAsync(batch.OutputFileId);
								await batchApiClient.DeleteFileAsync(batch.ErrorFileId);
								await batchApiClient.DeleteFileAsync(batch.InputFileId);

								// Then delete the batch record itself
								await batchApiClient.DeleteBatchAsync(batch.BatchId);
							}
							catch
							{
								// Silently ignore individual delete failures
							}
						}
					}
				}
				catch
				{
					// Silently swallow all exceptions as this is fire-and-forget cleanup
				}
			});
		}

		/// <summary>
		/// Executes the actual rebuild operation in the background.
		/// </summary>
		private async Task ExecuteRebuildJobAsync(RebuildJobState jobState)
		{
			try
			{
				jobState.CurrentOperation = "Starting index rebuild";

				// Get master database
				var database = Sitecore.Data.Database.GetDatabase("master");

				// Get embeddings provider
				var embeddingsProvider = GetEmbeddingsProviderItem(database);

				// The provider is checked again because settings can change between RebuildIndex
				// and this task starting. A missing provider ends the job as Failed.
				if (embeddingsProvider == null)
				{
					throw new InvalidOperationException("Embeddings endpoint is not configured.");
				}

				// Collect and stage requests, then generate the embeddings
				await _indexBuilder.CollectAndStageAsync(false);
				await _indexBuilder.GenerateEmbeddingsAsync(GenerationMode.Auto);

				jobState.CurrentOperation = "Index rebuild completed successfully";
				// Once Status leaves Running, RebuildIndex may start a new job, even though this
				// state stays in _currentJob for up to five minutes.
				jobState.Status = JobStatus.Completed;
				jobState.CompletedAt = DateTime.UtcNow;
			}
			catch (OperationCanceledException)
			{
				jobState.Status = JobStatus.Cancelled;
				jobState.CurrentOperation = "Index rebuild was cancelled";
				jobState.CompletedAt = DateTime.UtcNow;
				// The task returned here is discarded by RebuildIndex, so the job state fields are
				// the only record of how the rebuild ended.
				throw;
			}
			catch (Exception ex)
			{
				jobState.Status = JobStatus.Failed;
				jobState.ErrorMessage = ex.Message;
				jobState.CurrentOperation = $"Index rebuild failed: {ex.Message}";
				jobState.CompletedAt = DateTime.UtcNow;
				throw;
			}
			finally
			{
				// Clear the current job after 5 minutes (gives time to check status)
				// Use a closure to capture the jobState so we only clear our own job
				Task.Delay(TimeSpan.FromMinutes(5)).ContinueWith(_ =>
				{
					// Taking the lock keeps this reset from interleaving with RebuildIndex's
					// check-and-replace.
					lock (_jobLock)
					{
						if (_currentJob == jobState)
						{
							_currentJob = null;
						}
					}
				});
			}
		}

		/// <summary>
		/// Unspecified kinds, as returned for SQL datetime columns, are taken as already UTC. A
		/// Local value at UTC+2 is shifted back two hours before formatting.
		/// </summary>
		private static string FormatUtcDateTimeForApi(DateTime value)
		{
			// Ensure frontend sees an absolute time and can convert to local.
			return value.Kind switch
			{
				DateTimeKind.Local => value.ToUniversalTime().ToString("O"),
				DateTimeKind.Utc => value.ToString("O"),
				_ => DateTime.SpecifyKind(value, DateTimeKind.Utc).ToString("O")
			};
		}

		private Item GetEmbeddingsProviderItem(Database database)
		{
			// A null database or root item yields null, which every caller treats as "provider not
			// configured".
			if (database == null) return null;

			// This is a read-only access to shared settings.
			using (new SecurityDisabler())
			{
				// Security is disabled so the settings lookup does not depend on the calling
				// user's read rights.
				var root = database.GetRootItem();
				return root == null ? null : _ixrovikSettings.GetEmbeddingsProviderItem(root);
			}
		}

		/// <summary>
		/// Keeps the input order (newest first) and returns one entry per seed, resolved or not.
		/// </summary>
		private static List<LatestEmbeddedItem> ResolveLatestEmbeddedItems(
			Database database,
			IEnumerable<LatestEmbeddedItemSeed> latestItems)
		{
			var result = new List<LatestEmbeddedItem>();
			if (database == null || latestItems == null) return result;

			using (new SecurityDisabler())
			{
				foreach (var seed in latestItems)
				{
					var item = database.GetItem(new Sitecore.Data.ID(seed.ItemId));

					result.Add(new LatestEmbeddedItem
					{
						ItemId = seed.ItemId,
						Name = item != null ? item.Name : null,
						Path = item != null ? item.Paths?.Path : null,
						Created = FormatUtcDateTimeForApi(seed.Created) // ensure UTC
					});
				}
			}

			return result;
		}

		/// <summary>
		/// This throws rather than returning null, so the caller's catch turns a missing connection
		/// string into a status warning.
		/// </summary>
		private static SqlConnection CreateConnection()
		{
			// Use Sitecore.Configuration.Settings (not ConfigurationManager)
			// Be tolerant if the connection string isn't defined.
			string connString = TryGetSitecoreConnectionString("master");
			if (string.IsNullOrWhiteSpace(connString))
				throw new InvalidOperationException("Connection string 'master' not found.");

			return new SqlConnection(connString);
		}

		/// <summary>
		/// Returns null on any failure: a missing type, a missing method or an exception from the
		/// call itself.
		/// </summary>
		private static string TryGetSitecoreConnectionString(string name)
		{
			try
			{
				// Using reflection so we don't hard-depend on the assembly version
				var type = Type.GetType("Sitecore.Configuration.Settings, Sitecore.Kernel", throwOnError: false);
				if (type == null) return null;

				var mi = type.GetMethod("GetConnectionString", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new[] { typeof(string) }, null);
				if (mi == null) return null;

				// The target is null because the method is static. A result that is not a string
				// becomes null.
				var result = mi.Invoke(null, new object[] { name });
				return result as string;
			}
			catch
			{
				return null;
			}
		}
	}

	/// <summary>
	/// A row from the latest-embeddings query before it is joined to Sitecore item data.
	/// </summary>
	internal class LatestEmbeddedItemSeed
	{
		public Guid ItemId { get; set; }
		public DateTime Created { get; set; }
	}
}
