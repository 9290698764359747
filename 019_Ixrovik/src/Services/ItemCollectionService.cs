/*
 * Walks every item under the master database root depth-first and records one flat entry per item
 * and distinct language name, holding its ID, name, path and template. Entries build up in a list
 * that is handed to the onBatchReady callback whenever it reaches batchSize and is then cleared; a
 * last partial batch is handed over after the walk. Progress is reported at start, after each
 * batch, every 100 items and at completion. No field values or version numbers are read.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.Services
{
	/// <summary>
	/// Walks the full Sitecore master tree and emits one <see cref="ItemInLanguage"/> per
	/// (item, language) pair — no version information is collected or returned.
	/// </summary>
	public class ItemCollectionService
	{
		private readonly Database _masterDb;
		/// <summary>
		/// Counts language entries per batch, not items.
		/// </summary>
		private const int DefaultBatchSize = 40000;

		public ItemCollectionService()
		{
			_masterDb = Sitecore.Data.Database.GetDatabase("master");
		}

		/// <summary>
		/// Collects all items and their language-versions from the master database.
		/// </summary>
		public async Task CollectAllItemsAsync(
			int batchSize = DefaultBatchSize,
			Func<ItemBatch, Task> onBatchReady = null,
			IProgress<CollectionProgress> progress = null,
			CancellationToken cancellationToken = default)
		{
			if (_masterDb == null)
			{
				throw new InvalidOperationException("Master database is not available");
			}

			var totalProcessed = 0;
			var batchNumber = 1;
			var currentBatch = new List<ItemInLanguage>();

			// Start from the master root and iteratively traverse all items
			var rootItem = _masterDb.GetRootItem();
			// A missing root reports an Error phase and returns without throwing, so no batch
			// callback runs.
			if (rootItem == null)
			{
				progress?.Report(new CollectionProgress { Phase = "Error", Message = "Root item not found in master database" });
				return;
			}

			progress?.Report(new CollectionProgress
			{
				Phase = "Starting Traversal",
				Message = "Starting iterative traversal of master database..."
			});

			// Use a stack to avoid recursion depth limits and minimize memory footprint
			var itemsToProcess = new Stack<Item>();
			// An explicit stack keeps deep trees off the call stack; because children are pushed
			// in order, the last child is popped and walked first.
			itemsToProcess.Push(rootItem);

			int itemsProcessedCount = 0;

			while (itemsToProcess.Count > 0)
			{
				// Cancellation returns at once; entries still in currentBatch are not passed to
				// onBatchReady and no Complete report is sent.
				if (cancellationToken.IsCancellationRequested) return;

				var currentItem = itemsToProcess.Pop();
				// Counts items popped from the stack, while totalProcessed counts language
				// entries; an item with three languages adds 1 here and 3 there.
				itemsProcessedCount++;

				// Process all languages for the current item
				// Group by name to ensure unique languages
				var distinctLanguages = currentItem.Languages
					.GroupBy(x => x.Name)
					.Select(x => x.First())
					.ToList();

				foreach (var language in distinctLanguages)
				{
					if (cancellationToken.IsCancellationRequested) return;

					var itemInLanguage = _masterDb.GetItem(currentItem.ID, language);
					if (itemInLanguage != null)
					{
						var itemWithVersions = new ItemInLanguage
						{
							ItemId = itemInLanguage.ID.Guid,
							Name = itemInLanguage.Name,
							Path = itemInLanguage.Paths.FullPath,
							TemplateId = itemInLanguage.TemplateID.Guid,
							TemplateName = itemInLanguage.TemplateName,
							Language = language.Name
						};

						currentBatch.Add(itemWithVersions);
						totalProcessed++;

						// With batchSize 2 and five entries, batches 1 and 2 carry two entries
						// each and final batch 3 carries one; a batchSize of zero or less flushes
						// after every entry.
						if (currentBatch.Count >= batchSize)
						{
							// Items is a copy, so clearing currentBatch afterwards leaves the list
							// already given to the callback intact.
							var batch = new ItemBatch
							{
								BatchNumber = batchNumber,
								Items = currentBatch.ToList(),
								TotalItemsProcessed = totalProcessed
							};

							if (onBatchReady != null)
							{
								// The walk waits for the callback to finish before adding more
								// entries, so a slow consumer slows the traversal.
								await onBatchReady(batch);
							}

							progress?.Report(new CollectionProgress
							{
								Phase = "Batch Complete",
								Message = $"Completed batch {batchNumber} with {currentBatch.Count} items",
								BatchNumber = batchNumber,
								ItemsInBatch = currentBatch.Count,
								TotalItemsProcessed = totalProcessed,
								CurrentLanguage = language.Name
							});

							currentBatch.Clear();
							batchNumber++;
						}
					}
				}

				// Push children for processing (also unique)
				var distinctChildren = currentItem.Children.GroupBy(x => x.ID).Select(x => x.First());
				foreach (var child in distinctChildren)
				{
					itemsToProcess.Push(child);
				}

				// Incremental reporting every 100 items to avoid flooding the log on large trees
				if (itemsProcessedCount % 100 == 0)
				{
					// Sent every 100 popped items, using the stack size as the remaining count;
					// Task.Yield then lets the method continue asynchronously.
					progress?.Report(new CollectionProgress
					{
						Phase = "Processing Items",
						Message = $"Processed {itemsProcessedCount:N0} items, {itemsToProcess.Count:N0} remaining in queue. Total language-versions: {totalProcessed:N0}",
						TotalItemsProcessed = totalProcessed
					});
					
					// Yield to reduce long-running blocking on the main thread if possible
					await Task.Yield();
				}
			}

			// Process final batch
			if (currentBatch.Count > 0)
			{
				// Runs only when entries remain after the last full batch, and reuses the current
				// batchNumber.
				var finalBatch = new ItemBatch
				{
					BatchNumber = batchNumber,
					Items = currentBatch.ToList(),
					TotalItemsProcessed = totalProcessed
				};

				if (onBatchReady != null)
				{
					await onBatchReady(finalBatch);
				}

				progress?.Report(new CollectionProgress
				{
					Phase = "Final Batch",
					Message = $"Completed final batch {batchNumber} with {currentBatch.Count} items",
					BatchNumber = batchNumber,
					ItemsInBatch = currentBatch.Count,
					TotalItemsProcessed = totalProcessed
				});
			}

			progress?.Report(new CollectionProgress
			{
				Phase = "Complete",
				Message = $"Collection complete. Processed {itemsProcessedCount:N0} unique items with {totalProcessed:N0} total language-versions in {batchNumber} batches",
				TotalItemsProcessed = totalProcessed,
				BatchNumber = batchNumber
			});
		}
	}

	/// <summary>
	/// One chunk of collected entries; TotalItemsProcessed is the running entry total including
	/// this batch.
	/// </summary>
	public class ItemBatch
	{
		public int BatchNumber { get; set; }
		public List<ItemInLanguage> Items { get; set; } = new List<ItemInLanguage>();
		public int TotalItemsProcessed { get; set; }
	}

	/// <summary>
	/// One item in one language: identity, location and template, with Language holding the
	/// language name.
	/// </summary>
	public class ItemInLanguage
	{
		public Guid ItemId { get; set; }
		public string Name { get; set; }
		public string Path { get; set; }
		public Guid TemplateId { get; set; }
		public string TemplateName { get; set; }
		public string Language { get; set; }
	}

	public class ItemVersion
	{
		public int VersionNumber { get; set; }
		public DateTime Created { get; set; }
		public DateTime Updated { get; set; }
		public string CreatedBy { get; set; }
		public string UpdatedBy { get; set; }
	}

	public class CollectionProgress
	{
		public string Phase { get; set; }
		public string Message { get; set; }
		public int? BatchNumber { get; set; }
		public int? ItemsInBatch { get; set; }
		public int? TotalItemsProcessed { get; set; }
		public string CurrentLanguage { get; set; }
	}
}
