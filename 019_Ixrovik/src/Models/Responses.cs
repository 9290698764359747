using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ixrovik.Models
{
    /// <summary>
    /// Response sent from client to browser/Sitecore context containing operations and chat history.
    /// </summary>
    public class AiueoResponse {
        public ResponseType Types { get; set; }
        [JsonConverter(typeof(IxrovikOperationJsonConverter))]
        public OperationBase[] Commands { get; set; }
        public ChatMessage[] Messages { get; set; }
        public string Answer { get; set; }
    }
    
    /// <summary>
    /// Response for model listing endpoint.
    /// </summary>
    public class ModelListResponse
    {
        public string Error { get; set; }
        public List<AiModelOption> Models { get; set; }
    }

    /// <summary>
    /// Generic success response.
    /// </summary>
    public class SuccessResponse
    {
        public bool Success { get; set; }
    }

    /// <summary>
    /// Generic success response with message.
    /// </summary>
    public class SuccessMessageResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Response for text conversion endpoints.
    /// </summary>
    public class TextConversionResponse
    {
        public string Text { get; set; }
        public string Result { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Response for AI reasoning endpoints.
    /// </summary>
    public class ReasoningResponse
    {
        public Mediations Mediations { get; set; }
        public long ElapsedMs { get; set; }
    }

    /// <summary>
    /// Response for text-to-image endpoints.
    /// </summary>
    public class TextToImageResponse
    {
        public string MediaId { get; set; }
        public string MediaUrl { get; set; }
        public string Error { get; set; }
    }

    public class AvatarGenerationJobResponse
    {
        public string Status { get; set; }
        public string Message { get; set; }
        public List<AvatarSuggestion> Avatars { get; set; }
        public string Error { get; set; }
        public int? CompletedCount { get; set; }
        public int? TotalCount { get; set; }
    }

    /// <summary>
    /// Response for agent creation endpoint.
    /// </summary>
    public class AgentResponse
    {
        public string AgentId { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Response for agent polling endpoint.
    /// </summary>
    public class AgentPollResponse
    {
        public bool HasChanges { get; set; }
        public AgentState State { get; set; }
    }

    /// <summary>
    /// Response for linked content items endpoint.
    /// </summary>
    public class LinkedContentResponse
    {
        public ItemDescriptor[] LinkedItems { get; set; }
    }

    /// <summary>
    /// Response for agent send message endpoint.
    /// </summary>
    public class AgentSendMessageResponse
    {
        public bool Success { get; set; }
        public bool Streaming { get; set; }
        public AgentState State { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Response for local AI configuration endpoint.
    /// </summary>
    public class LocalAiConfigResponse
    {
        public string Provider { get; set; }
        public string ApiUrl { get; set; }
        public int CachedModelsCount { get; set; }
        public DateTime? CacheExpiry { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Response for knowledge base deletion endpoint.
    /// </summary>
    public class KnowledgeBaseDeleteResponse
    {
        public bool Success { get; set; }
        public int DeletedOperations { get; set; }
        public bool SkilledStatePreserved { get; set; }
    }

    /// <summary>
    /// Internal structured response for AI mediations.
    /// </summary>
    public class AiMediationResponse {
        public AiueoResponse Response { get; set; }
        public Mediations Mediations { get; set; }
        public bool IsClassified { get; set; }
    }

    /// <summary>
    /// Response for tool approval endpoints.
    /// </summary>
    public class ApproveToolCallsResponse
    {
        public bool Success { get; set; }
        public List<string> ApprovedToolCallIds { get; set; }
    }

    /// <summary>
    /// Response for open RAG servers endpoint.
    /// </summary>
    public class OpenRagServersResponse
    {
        public List<OpenRagServerInfo> Servers { get; set; }
        public string ErrorMessage { get; set; }
    }
}
