/*
 * Returns a numbered window of lines from an uploaded document's extracted text, only to the agent
 * that owns the document. ExecuteAsync clamps offset and limit, loads the document, checks its
 * AgentId against the caller, then reads every line of the text. Lines inside the window are
 * prefixed with their 1-based number, long lines are cut, and appending stops once the character
 * budget would be exceeded. The counts and paging flags travel back in an indented JSON DTO so the
 * caller can request the next window.
 */
using System;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
	/// <summary>
	/// Reads a section of an uploaded agent document by line offset/limit (isolated context).
	/// </summary>
	public class ReadAgentDocumentFunction : BaseAgentFunction
	{
		/// <summary>
		/// Used when limit is missing, zero or negative.
		/// </summary>
		private const int DefaultLimitLines = 500;
		/// <summary>
		/// Larger requested limits are lowered to this value.
		/// </summary>
		private const int MaxLimitLines = 2000;
		/// <summary>
		/// Cap on Content length, newlines included; the first line that would pass it ends all
		/// further appending.
		/// </summary>
		private const int MaxCharsReturned = 100_000;
		/// <summary>
		/// Longer lines are cut to this many characters plus an ellipsis, before the number prefix
		/// is added.
		/// </summary>
		private const int MaxCharsPerLine = 4_000;

		private readonly IAgentDocumentRepository _documentRepository;

		public ReadAgentDocumentFunction(IAgentDocumentRepository documentRepository, ITraceLog traceLog)
			: base(traceLog)
		{
			// A null repository fails at construction rather than on the first call.
			_documentRepository = documentRepository ?? throw new ArgumentNullException(nameof(documentRepository));
		}

		public override string FunctionName => "read-agent-document";

		public override string Description =>
			"Reads a section of an uploaded agent document (by line offset and limit). " +
			"Agent document IDs are not content item or media ids. " +
			"Use this instead of loading entire documents into context.";

		public override string DefaultFolderName => "Research";

		/// <summary>
		/// Only documentId is required; offset and limit fall back to defaults in ExecuteAsync.
		/// </summary>
		public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
		{
			var parameters = new GptFunctionParameters
			{
				type = "object",
				properties = new Dictionary<string, GptFunctionParameter>
				{
					{
						"documentId",
						new GptFunctionParameter
						{
							type = "string",
							description = "Required. The GUID of the uploaded agent document. This is an agent document ID, not a content item or media id."
						}
					},
					{
						"offset",
						new GptFunctionParameter
						{
							type = "integer",
							description = "Optional. Zero-based line offset to start reading from. Default 0."
						}
					},
					{
						"limit",
						new GptFunctionParameter
						{
							type = "integer",
							description = $"Optional. Number of lines to read (default {DefaultLimitLines}, max {MaxLimitLines})."
						}
					}
				},
				required = new List<string> { "documentId" }
			};
			return Task.FromResult(parameters);
		}

		[PreserveNames]
		public class ReadAgentDocumentArgs
		{
			[JsonProperty("documentId")]
			public string DocumentId { get; set; }

			[JsonProperty("offset")]
			public int? Offset { get; set; }

			[JsonProperty("limit")]
			public int? Limit { get; set; }
		}

		/// <summary>
		/// Validates context and arguments, clamps the window, enforces ownership, then builds the
		/// section; every exception is turned into an error result.
		/// </summary>
		public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
		{
			if (!isComplete)
				return null;

			// The ownership check below needs the caller's agent, so a missing one fails before
			// any lookup.
			if (context?.Agent == null)
				return new ToolCallResult { Error = "Agent context not available." };

			if (string.IsNullOrWhiteSpace(args))
				return new ToolCallResult { Error = "Missing arguments." };

			try
			{
				var parsed = ParseFunctionArgs<ReadAgentDocumentArgs>(args);
				if (parsed == null || string.IsNullOrWhiteSpace(parsed.DocumentId))
					return new ToolCallResult { Error = "Missing required parameter: documentId." };

				if (!Guid.TryParse(parsed.DocumentId, out var documentId))
					return new ToolCallResult { Error = "Invalid documentId GUID." };

				// Clamping example: offset -3 becomes 0, limit 0 becomes 500, limit 5000 becomes
				// 2000.
				int offset = parsed.Offset.GetValueOrDefault(0);
				if (offset < 0) offset = 0;
				int limit = parsed.Limit.GetValueOrDefault(DefaultLimitLines);
				if (limit <= 0) limit = DefaultLimitLines;
				if (limit > MaxLimitLines) limit = MaxLimitLines;

				var document = await _documentRepository.GetDocumentByIdAsync(documentId);
				if (document == null)
					return new ToolCallResult { Error = "Document not found." };

				// A document belonging to another agent is refused even when its GUID is known.
				if (document.AgentId != context.Agent.Id)
					return new ToolCallResult { Error = "Access denied: document does not belong to the current agent." };

				var text = document.ExtractedText ?? string.Empty;
				// Whitespace-only text is treated the same as no text.
				if (string.IsNullOrWhiteSpace(text))
					return new ToolCallResult { Error = "No extracted text available for this document (it may be an image or unsupported file type)." };

				var sb = new StringBuilder();
				int totalLines = 0;
				int returned = 0;
				bool truncated = false;
				int from = offset + 1;
				int to = offset + limit;

				using (var reader = new StringReader(text))
				{
					string rawLine;
					// The loop keeps reading past the window so totalLines counts the whole
					// document.
					while ((rawLine = reader.ReadLine()) != null)
					{
						totalLines++;
						// Lines outside the window are counted but not emitted.
						if (totalLines < from || totalLines > to)
							continue;
						// After truncation, later lines are skipped even if they would fit, so the
						// returned lines never have a gap.
						if (truncated)
							continue;

						var lineContent = rawLine ?? string.Empty;
						if (lineContent.Length > MaxCharsPerLine)
							lineContent = lineContent.Substring(0, MaxCharsPerLine) + "…";

						// Each output line reads like "12|text", keeping the document's own line
						// number.
						var lineOut = $"{totalLines}|{lineContent}";
						// Checked before appending so Content never exceeds MaxCharsReturned.
						if (sb.Length + lineOut.Length + Environment.NewLine.Length > MaxCharsReturned)
						{
							truncated = true;
							continue;
						}

						sb.AppendLine(lineOut);
						returned++;
					}
				}

				// Example: offset 0, limit 500 over 800 lines gives true; an offset past the end
				// returns no lines and, without truncation, false.
				bool hasMore = (offset + limit) < totalLines || truncated;

				// TotalCharacters is the full text length, not the length of Content.
				var result = new AgentDocumentSectionResultDto
				{
					DocumentId = document.Id.ToString(),
					FileName = document.FileName,
					ContentType = document.ContentType,
					FileSize = document.FileSize,
					TotalLines = totalLines,
					TotalCharacters = text.Length,
					Offset = offset,
					Limit = limit,
					LinesReturned = returned,
					HasMore = hasMore,
					Truncated = truncated,
					Content = sb.ToString()
				};

				// Serialized indented, with property names exactly as declared on the DTO.
				return new ToolCallResult { Json = Newtonsoft.Json.JsonConvert.SerializeObject(result, Formatting.Indented) };
			}
			catch (Exception ex)
			{
				// Repository and parsing failures alike end here, logged and returned with the
				// exception message.
				TraceLog.Error<ReadAgentDocumentFunction>("Error reading agent document section", ex);
				return new ToolCallResult { Error = "Failed to read agent document: " + ex.Message };
			}
		}

		/// <summary>
		/// Paging metadata returned with the section; Offset and Limit are the clamped values, not
		/// the requested ones.
		/// </summary>
		[PreserveNames]
		public class AgentDocumentSectionResultDto
		{
			public string DocumentId { get; set; }
			public string FileName { get; set; }
			public string ContentType { get; set; }
			public long FileSize { get; set; }
			public int TotalLines { get; set; }
			public int TotalCharacters { get; set; }
			public int Offset { get; set; }
			public int Limit { get; set; }
			public int LinesReturned { get; set; }
			public bool HasMore { get; set; }
			public bool Truncated { get; set; }
			public string Content { get; set; }
		}
	}
}
