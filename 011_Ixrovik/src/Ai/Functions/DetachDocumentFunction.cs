using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Services;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Removes a document from this <em>agent's</em> documents store. Used when
/// a previously attached / uploaded large document should be evicted so it
/// stops consuming input tokens each turn.
///
/// IMPORTANT: the id used here is an AGENT DOCUMENT id (the GUID returned by
/// attach-media-item, or the Guid on AgentDocument). It is NOT a media id /
/// item id; the parameter name is deliberately documentId to make that
/// contract visible.
/// </summary>
public class DetachDocumentFunction : BaseAgentFunction
{
  private readonly IAgentDocumentRepository _documentRepository;

  public DetachDocumentFunction(IAgentDocumentRepository documentRepository, ITraceLog traceLog) : base(traceLog)
  {
    _documentRepository = documentRepository;
  }

  public override string FunctionName => "detach-document";

  public override string Description =>
    "Removes a document from this agent's documents store. Use after a previously attached or uploaded file is no longer needed, especially for large PDFs and images that consume prompt tokens on every turn. Agent document IDs are not content item or media ids.";

  public override string DefaultFolderName => "Research";

  public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
  {
    return Task.FromResult(new GptFunctionParameters
    {
      properties = new Dictionary<string, GptFunctionParameter>
      {
        {
          "documentId", new GptFunctionParameter
          {
            type = "string",
            description =
              "The agent document ID of the document to detach. Returned by attach-media-item or visible in the agent's Documents list. This is not a content item or media id."
          }
        }
      },
      required = new List<string> { "documentId" }
    });
  }

  public override async Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete,
    AgentFunctionCallContext context, User? user = null)
  {
    // Partial streaming calls do nothing. Only the complete argument payload is acted on.
    if (!isComplete)
    {
      return null;
    }

    if (string.IsNullOrWhiteSpace(args))
    {
      return null;
    }

    var parsedArgs = ParseFunctionArgs<DetachDocumentArgs>(args);
    if (parsedArgs == null || string.IsNullOrWhiteSpace(parsedArgs.DocumentId))
    {
      return new ToolCallResult { Error = "documentId is required." };
    }

    // The caller's agent id is required because the ownership check below compares the document's
    // owner against it.
    if (context?.Agent == null || context.Agent.Id == Guid.Empty)
    {
      return new ToolCallResult { Error = "Agent context is not available; cannot detach document." };
    }

    // This is checked before any repository call, so a malformed id never reaches the store.
    if (!Guid.TryParse(parsedArgs.DocumentId, out var documentId))
    {
      return new ToolCallResult { Error = $"documentId '{parsedArgs.DocumentId}' is not a valid GUID." };
    }

    try
    {
      // Ownership check: the requested document must belong to this agent.
      // This prevents the tool from being used to detach documents belonging
      // to another agent.
      var doc = await _documentRepository.GetDocumentByIdAsync(documentId);
      // A missing document is reported as not found, not as a failed delete.
      if (doc == null)
      {
        return new ToolCallResult { Error = "Document not found." };
      }
      if (doc.AgentId != context.Agent.Id)
      {
        return new ToolCallResult { Error = "Document does not belong to this agent." };
      }

      // Deletion happens only after the ownership check has passed. Removed reports what the
      // repository returned, and the result echoes the file name read before the delete.
      var removed = await _documentRepository.DeleteDocumentAsync(documentId);

      var result = new DetachDocumentResultDto
      {
        DocumentId = documentId.ToString(),
        FileName = doc.FileName,
        Removed = removed
      };
      return new ToolCallResult { Json = JsonConvert.SerializeObject(result, Formatting.Indented) };
    }
    catch (Exception ex)
    {
      TraceLog.Error<DetachDocumentFunction>("Error detaching document", ex);
      return new ToolCallResult { Error = $"Failed to detach document: {ex.Message}" };
    }
  }

  public class DetachDocumentArgs
  {
    public string DocumentId { get; set; } = null!;
  }

  [PreserveNames]
  public class DetachDocumentResultDto
  {
    public string DocumentId { get; set; } = null!;
    public string FileName { get; set; } = null!;
    public bool Removed { get; set; }
  }
}
