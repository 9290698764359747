/*
 * JSON shapes for the rendering approval API. They cover request bodies for approving and checking
 * a rendering, and responses for approval state, source, AI check results, overrides and preview
 * tokens. Two From factories map DynamicRenderingApproval and DynamicRenderingState into
 * responses. RenderingApprovalInfo also picks a note for the user explaining what pages and client
 * code do in the current approval state. Every property carries an explicit JsonProperty name, so
 * renaming a C# property leaves the wire format unchanged.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.Renderings
{
    [PreserveNamesAttribute]
    public class RenderingApprovalInfo
    {
        [JsonProperty("approved")]
        public bool Approved { get; set; }

        [JsonProperty("changedSinceApproval")]
        public bool ChangedSinceApproval { get; set; }

        [JsonProperty("sandbox")]
        public bool Sandbox { get; set; }

        [JsonProperty("approvedBy")]
        public string ApprovedBy { get; set; }

        /// <summary>
        /// Nullable, so a rendering with no approval time serializes approvedAt as null.
        /// </summary>
        [JsonProperty("approvedAt")]
        public DateTime? ApprovedAt { get; set; }

        [JsonProperty("note")]
        public string Note { get; set; }

        public static RenderingApprovalInfo From(Ixrovik.Extensions.DynamicRenderings.DynamicRenderingApproval state)
        {
            // A null approval state maps to null.
            if (state == null)
            {
                return null;
            }
            // The note checks Sandbox first, so a sandbox reads as never approved even when
            // Approved is set; Approved comes next. Otherwise a prefix for changed or
            // never-approved code is joined to a shared closing text. Example: Approved false and
            // ChangedSinceApproval true give "The code changed since an administrator approved it.
            // Published pages leave it out...".
            return new RenderingApprovalInfo
            {
                Approved = state.Approved,
                ChangedSinceApproval = state.ChangedSinceApproval,
                Sandbox = state.Sandbox,
                ApprovedBy = state.ApprovedBy,
                ApprovedAt = state.ApprovedAt,
                Note = state.Sandbox
                    ? "Sandbox renderings are never approved: pages show only the first render, and the client code runs only when the sandbox's owner tries it in the editor's preview (Review, then Run client code)."
                    : state.Approved
                        ? "An administrator approved this exact code: published pages show it and its client code runs."
                        : (state.ChangedSinceApproval ? "The code changed since an administrator approved it. " : "Not approved yet. ") + "Published pages leave it out until an administrator approves it in the editor. Until then its client code does not run: pages, the editor canvas included, show only its first render."
            };
        }
    }

    public class RenderingStateResponse
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("hasClientCode")]
        public bool HasClientCode { get; set; }

        [JsonProperty("hash")]
        public string Hash { get; set; }

        [JsonProperty("approved")]
        public bool Approved { get; set; }

        [JsonProperty("changedSinceApproval")]
        public bool ChangedSinceApproval { get; set; }

        [JsonProperty("approvedBy")]
        public string ApprovedBy { get; set; }

        [JsonProperty("approvedAt")]
        public DateTime? ApprovedAt { get; set; }

        /// <summary>
        /// Whether the code is a sandbox: its pages show only the first render.
        /// </summary>
        [JsonProperty("sandbox")]
        public bool Sandbox { get; set; }

        /// <summary>
        /// Expects state and state.Approval to be non-null. Id is written in the hyphenated "D"
        /// form, and Hash is the approval's current hash.
        /// </summary>
        public static RenderingStateResponse From(Ixrovik.Extensions.DynamicRenderings.DynamicRenderingState state) =>
            new RenderingStateResponse
            {
                Id = state.Id.ToString("D"),
                Name = state.Name,
                Kind = state.Kind,
                Path = state.Path,
                HasClientCode = state.HasClientCode,
                Hash = state.Approval.CurrentHash,
                Approved = state.Approval.Approved,
                ChangedSinceApproval = state.Approval.ChangedSinceApproval,
                ApprovedBy = state.Approval.ApprovedBy,
                ApprovedAt = state.Approval.ApprovedAt,
                Sandbox = state.Approval.Sandbox
            };
    }

    public class RenderingSourceResponse : RenderingStateResponse
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        /// <summary>
        /// Written even when null, so clients always receive a clientCode key.
        /// </summary>
        [JsonProperty("clientCode", NullValueHandling = NullValueHandling.Include)]
        public string ClientCode { get; set; }
    }

    public class RenderingPageStateResponse
    {
        [JsonProperty("available")]
        public bool Available { get; set; }

        /// <summary>
        /// Left out of the JSON when null.
        /// </summary>
        [JsonProperty("reason", NullValueHandling = NullValueHandling.Ignore)]
        public string Reason { get; set; }

        [JsonProperty("canReview")]
        public bool CanReview { get; set; }

        [JsonProperty("canApprove")]
        public bool CanApprove { get; set; }

        /// <summary>
        /// Starts as an empty list, so it serializes as [] rather than null when nothing is added.
        /// </summary>
        [JsonProperty("renderings")]
        public List<RenderingStateResponse> Renderings { get; set; } = new List<RenderingStateResponse>();
    }

    public class RenderingApprovalResponse
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }

        [JsonProperty("state")]
        public RenderingStateResponse State { get; set; }
    }

    /// <summary>
    /// Findings uses RenderingAiCheckFinding, the same type RenderingAiCheckStore serializes into
    /// its Findings column.
    /// </summary>
    public class RenderingAiCheckResponse
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("hash")]
        public string Hash { get; set; }

        [JsonProperty("blocks")]
        public bool Blocks { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }

        [JsonProperty("findings")]
        public List<RenderingAiCheckFinding> Findings { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("checkedAt")]
        public DateTime? CheckedAt { get; set; }

        /// <summary>
        /// The administrators who acknowledged the open blockers of this hash, newest first.
        /// </summary>
        [JsonProperty("overrides")]
        public List<RenderingAiCheckOverrideResponse> Overrides { get; set; }
    }

    /// <summary>
    /// Holds the same three values RenderingAiCheckStore.GetOverridesAsync reads for each override
    /// row: who, when and why.
    /// </summary>
    public class RenderingAiCheckOverrideResponse
    {
        [JsonProperty("by")]
        public string By { get; set; }

        [JsonProperty("at")]
        public DateTime At { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }
    }

    /// <summary>
    /// ExpiresInSeconds is a lifetime counted in seconds rather than an absolute time.
    /// </summary>
    public class PreviewTokenResponse
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("prefix")]
        public string Prefix { get; set; }

        [JsonProperty("expiresInSeconds")]
        public int ExpiresInSeconds { get; set; }
    }

    /// <summary>
    /// Body for approving one rendering. Store and Id identify it as plain strings, and Hash names
    /// the exact code the caller reviewed.
    /// </summary>
    public class RenderingApprovalRequest
    {
        [JsonProperty("store")]
        public string Store { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// The hash the caller reviewed. Must be the current hash: never approve blind.
        /// </summary>
        [JsonProperty("hash")]
        public string Hash { get; set; }

        /// <summary>
        /// Set with an open blocker in the hash's AI check: the acknowledged override. Without it approving an open blocker is refused.
        /// </summary>
        [JsonProperty("overrideReason")]
        public string OverrideReason { get; set; }
    }

    public class RenderingCheckRequest
    {
        [JsonProperty("store")]
        public string Store { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Rerun is a plain flag and defaults to false when the body omits it.
        /// </summary>
        [JsonProperty("rerun")]
        public bool Rerun { get; set; }
    }

}
