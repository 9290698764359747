#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Newtonsoft.Json;

namespace Ixrovik.Models;

/// <summary>
/// The answer to a content write the store refused or could not finish: the message as
/// <c>summary</c>, the failure's code as <c>reason</c>, and the HTTP status it is sent with. A
/// write that needs the person's consent also names the changes it would discard, who made them,
/// and the question to ask.
/// </summary>
[PreserveNames]
public class ContentWriteFailureResponse
{
    public string Summary { get; set; }

    public string Reason { get; set; }

    /// <summary>The status the answer is sent with; not part of the body.</summary>
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public int StatusCode { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public List<Change> Changes { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public List<UndoConfirmationAuthor> ChangedBy { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string Question { get; set; }

    /// <summary>
    /// A consent request answers 409 with its changes; a read-only target 403; a revision
    /// conflict, a missing revision or a refused operation 409; a store that cannot write now
    /// 503; any other failure 500.
    /// </summary>
    public static ContentWriteFailureResponse From(ContentWriteException error)
    {
        ArgumentNullException.ThrowIfNull(error);
        var response = new ContentWriteFailureResponse { Summary = error.Message };
        switch (error)
        {
            case UndoConfirmationRequiredException confirm:
                response.StatusCode = 409;
                response.Reason = confirm.Code;
                response.Changes = confirm.Changes
                    .Select(change => new Change { Kind = NameOf(change.Kind), ComponentId = change.ComponentId, State = change.State })
                    .ToList();
                break;
            case ContentReadOnlyException:
                response.StatusCode = 403;
                response.Reason = "read-only";
                break;
            case ContentRevisionConflictException conflict:
                response.StatusCode = 409;
                response.Reason = conflict.Code;
                break;
            case ContentRevisionRequiredException required:
                response.StatusCode = 409;
                response.Reason = required.Code;
                break;
            case ContentOperationRefusedException refused:
                response.StatusCode = 409;
                response.Reason = refused.Reason.ToString();
                break;
            case ContentWriteUnavailableException unavailable:
                response.StatusCode = 503;
                response.Reason = unavailable.Code;
                break;
            default:
                response.StatusCode = 500;
                response.Reason = "content-write-failed";
                break;
        }

        return response;
    }

    /// <summary>
    /// The change kind the client names, by its name in any case; null for a blank or unknown
    /// name, or a number.
    /// </summary>
    public static DiscardedChangeKind? KindOf(string kind)
    {
        if (string.IsNullOrWhiteSpace(kind) || char.IsDigit(kind.Trim()[0]) || kind.Trim()[0] == '-')
            return null;
        return Enum.TryParse(kind.Trim(), ignoreCase: true, out DiscardedChangeKind parsed) && Enum.IsDefined(parsed)
            ? parsed
            : null;
    }

    /// <summary>Names who made the changes the write would discard, and the question to ask.</summary>
    public void NameChangedBy(List<UndoConfirmationAuthor> authors, string question)
    {
        ChangedBy = authors;
        Question = question;
    }

    /// <summary>The kind's name with a lower-case first letter, as the client sends it back.</summary>
    private static string NameOf(DiscardedChangeKind kind)
    {
        var name = kind.ToString();
        return char.ToLowerInvariant(name[0]) + name.Substring(1);
    }

    /// <summary>One change a write would discard, as the client confirms it.</summary>
    [PreserveNames]
    public class Change
    {
        public string Kind { get; set; }
        public string ComponentId { get; set; }
        public string State { get; set; }
    }
}
