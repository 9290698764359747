using Newtonsoft.Json;
using System;
using System.Collections.Generic;
namespace Ixrovik.Ai.Clients;

/// <summary>
/// ItemNullValueHandling drops null properties, so a message with no tool_calls or name never sends
/// those keys as null.
/// </summary>
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class ChatMessage
{
    [JsonIgnore]
    public int Id { get; set; }
    [JsonProperty("role")]
    public string Role { get; set; }

    /// <summary>
    /// string or List<TextChatContent> or List<ImageChatContent>
    /// </summary>
    [JsonProperty("content")]
    public object Content { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    // if uses any tools
    [JsonProperty("tool_call_id")]
    public string tool_call_id { get; set; }

    // if assistant made a tool call
    [JsonProperty("tool_calls")]
    public List<ToolCall> tool_calls { get; set; }

    [JsonProperty("reasoning", NullValueHandling = NullValueHandling.Ignore)]
    public string Reasoning { get; set; }

    [JsonProperty("reasoning_details", NullValueHandling = NullValueHandling.Ignore)]
    public List<ReasoningDetail> ReasoningDetails { get; set; }

    /// <summary>
    /// Newtonsoft finds ShouldSerialize methods by reflection and calls them on the instance; this
    /// one is static, so whether it suppresses Reasoning depends on that lookup accepting a static
    /// method.
    /// </summary>
    public static bool ShouldSerializeReasoning() => false; // outgoing API requests must not carry reasoning

    /// <summary>
    /// Everything below is JsonIgnore: it is bookkeeping for the local history and token
    /// accounting, and never leaves in a request.
    /// </summary>
    [JsonIgnore]
    public string Metadata { get; set; } // not part of the message in the chat completion api (and may hence throw a 400 if serialized)

    [JsonIgnore]
    public bool IsOldRun { get; set; } // used for context when a new run was invoked, e.g., after user interrupt

    [JsonIgnore]
    public Guid? RequestId { get; set; }

    [JsonIgnore]
    public Ixrovik.Agents.AgentAttempt? AccountingAttempt { get; set; }

    [JsonIgnore]
    public int NumInputTokens { get; set; }

    [JsonIgnore]
    public int NumOutputTokens { get; set; }

    [JsonIgnore]
    public int NumCachedTokens { get; set; }

    [JsonIgnore]
    public int NumCacheCreationTokens { get; set; }
    /// <summary>
    /// Turns a stored Content into a list of text parts. Returns null for null, for an empty string
    /// and for any other shape, including a list of image parts, so callers must handle null.
    /// </summary>
    public static List<TextChatContent> ConvertToContentArray(object content)
    {
        if (content == null)
            return null;

        // If already an array of content objects, return it
        if (content is List<TextChatContent> listContent)
            return listContent;

        // If it's a string, convert to single text content object
        if (content is string textContent && !string.IsNullOrEmpty(textContent))
        {
            return new List<TextChatContent>
            {
                new TextChatContent
                {
                    Type = "text",
                    Text = textContent
                }
            };
        }

        return null;
    }

    /// <summary>
    /// Inverse of ConvertToContentArray: a single plain text part becomes a bare string, so ["hi"]
    /// as one part comes back as "hi". An empty or null list gives null.
    /// </summary>
    public static object SimplifyContent(List<TextChatContent> contentItems)
    {
        if (contentItems == null || contentItems.Count == 0)
            return null;

        // If only one text item and no cache control, just return the string for efficiency
        if (contentItems.Count == 1 && contentItems[0].Type == "text" && contentItems[0].cache_control == null)
            return contentItems[0].Text;

        // Otherwise return the array with cache control preserved
        return contentItems;
    }
}

/// <summary>
/// Type defaults to "ephemeral", so a bare new CacheControl() already marks a cache point. Ttl is
/// left out of the JSON when null.
/// </summary>
public class CacheControl
{
    [JsonProperty("type")]
    public string Type { get; set; } = "ephemeral";
    [JsonProperty("ttl", NullValueHandling = NullValueHandling.Ignore)]
    public string Ttl { get; set; }
}

public class TextChatContent
{
    [JsonProperty("type")]
    public string Type { get; set; }
    [JsonProperty("text")]
    public string Text { get; set; }
    [JsonProperty("cache_control", NullValueHandling = NullValueHandling.Ignore)]
    public CacheControl cache_control { get; set; }
}

public class ImageChatContent
{
    [JsonProperty("type")]
    public string Type { get; set; }
    [JsonProperty("image_url")]
    public ChatUrl ImageUrl { get; set; }
}

public class ChatUrl
{
    [JsonProperty("url")]
    public string Url { get; set; }
}


/// <summary>
/// Type defaults to "file", so only File needs setting.
/// </summary>
public class FileChatContent
{
    [JsonProperty("type")]
    public string Type { get; set; } = "file";
    [JsonProperty("file")]
    public FileContentData File { get; set; }
}

public class FileContentData
{
    [JsonProperty("filename")]
    public string Filename { get; set; }
    [JsonProperty("file_data")]
    public string FileData { get; set; } // base64 encoded
}
