using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Ixrovik.Search
{
	/// <summary>
	/// Represents a staged embedding request in the staging table.
	/// </summary>
	public class StagedEmbeddingRequest
	{
		public long Id { get; set; }
		public string RebuildId { get; set; }
		public Guid ItemId { get; set; }
		public string Language { get; set; }
		/// <summary>
		/// This is a byte array, so comparing two hashes needs an element-wise check, not reference
		/// equality.
		/// </summary>
		public byte[] ContentHash { get; set; }
		public string TextContent { get; set; }
		/// <summary>
		/// Per-request estimates are int, while token totals elsewhere here are long, so sums over
		/// many requests do not overflow int.
		/// </summary>
		public int EstimatedTokens { get; set; }
		public string Status { get; set; }
		public DateTime CreatedAt { get; set; }
		public int RetryCount { get; set; }
		public string LastError { get; set; }
		public int Priority { get; set; }
		public long? BatchId { get; set; }
	}

	/// <summary>
	/// Represents an embedding batch record.
	/// </summary>
	public class EmbeddingBatchRecord
	{
		public long Id { get; set; }
		public string RebuildId { get; set; }
		public string ProviderId { get; set; }
		public string ProviderBatchId { get; set; }
		public string ProviderInputFileId { get; set; }
		public string ProviderOutputFileId { get; set; }
		public string Status { get; set; }
		public int RequestCount { get; set; }
		public DateTime? SubmittedAt { get; set; }
		public DateTime? CompletedAt { get; set; }
		public string ErrorMessage { get; set; }
	}

	/// <summary>
	/// Contains statistics about the staging table.
	/// </summary>
	public class StagingStats
	{
		public int TotalRequests { get; set; }
		public int PendingRequests { get; set; }
		public int ProcessingRequests { get; set; }
		public int CompletedRequests { get; set; }
		public int FailedRequests { get; set; }
		public long TotalEstimatedTokens { get; set; }
	}

	/// <summary>
	/// Represents the status of an import operation.
	/// </summary>
	public class ImportStatus
	{
		/// <summary>
		/// Of these fields, only IsImporting is read when building the index status. It alone
		/// counts toward Rebuilding.
		/// </summary>
		public bool IsImporting { get; set; }
		public string Status { get; set; }
		public DateTime? StartedAt { get; set; }
		public int SuccessCount { get; set; }
		public int ErrorCount { get; set; }
		public List<string> RecentErrors { get; set; }
	}

	/// <summary>
	/// Represents the status of a centroid population operation.
	/// </summary>
	public class CentroidsStatus
	{
		public bool IsPopulating { get; set; }
		public string Status { get; set; }
		public DateTime? StartedAt { get; set; }
	}

	/// <summary>
	/// Represents the status of an embedding collection operation.
	/// </summary>
	public class CollectionStatus
	{
		public bool IsCollecting { get; set; }
		public string Status { get; set; }
		public DateTime? StartedAt { get; set; }
		public int ItemsProcessed { get; set; }
		public int LanguageVersionsProcessed { get; set; }
		public int BatchesUploaded { get; set; }
		public string SubPhase { get; set; }
		public string CurrentItem { get; set; }
		public int? CurrentBatch { get; set; }
		public List<string> RecentWarnings { get; set; }
	}

	/// <summary>
	/// Represents status information about a batch.
	/// </summary>
	public class BatchInfo
	{
		/// <summary>
		/// This is the provider's own string id, surfaced as the batch Id in the index status.
		/// </summary>
		public string BatchId { get; set; }
		public string Status { get; set; }
		public int RequestCount { get; set; }
		/// <summary>
		/// This value is formatted for the API with an Unspecified kind taken as UTC.
		/// </summary>
		public DateTime CreatedAt { get; set; }
		public DateTime? CompletedAt { get; set; }
		public string ErrorMessage { get; set; }
		public IList<string> FirstErrors { get; set; }
		public int ErrorCount { get; set; }
	}

	/// <summary>
	/// Result of the CollectAndStageAsync operation.
	/// </summary>
	public class CollectAndStageResult
	{
		public string RebuildId { get; set; }
		public int RequestCount { get; set; }
		public long EstimatedInputTokens { get; set; }
		public double EstimatedBatchCost { get; set; }
		public double EstimatedDirectCost { get; set; }
		public List<StatusMessage> Messages { get; set; }
	}

	/// <summary>
	/// Current staging statistics (main API response model for pending requests).
	/// </summary>
	public class CurrentStagingStats
	{
		/// <summary>
		/// JSON names are fixed by attribute, so these camelCase keys do not depend on the
		/// serializer's naming settings. The other models here carry no such attributes.
		/// </summary>
		[JsonProperty("pendingCount")]
		public int PendingCount { get; set; }

		[JsonProperty("estimatedTokens")]
		public long EstimatedTokens { get; set; }

		[JsonProperty("estimatedBatchCost")]
		public double EstimatedBatchCost { get; set; }

		[JsonProperty("estimatedDirectCost")]
		public double EstimatedDirectCost { get; set; }
	}

	/// <summary>
	/// Information about the active embeddings provider.
	/// </summary>
	public class ProviderInfo
	{
		public string ProviderId { get; set; }
		/// <summary>
		/// When this is false, batch cleanup returns without contacting the provider.
		/// </summary>
		public bool SupportsBatchApi { get; set; }
		public string EndpointName { get; set; }
		public string ModelName { get; set; }
	}
}
