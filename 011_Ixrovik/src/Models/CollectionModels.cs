/*
 * DTOs for a review feature: a review's details, its reviewer assignments with per-item decisions,
 * the items under review, list rows for an overview, and an error summary. ReviewIndexItemDto and
 * ReviewStatusResponse wrap a ReviewDetailDto together with lists of assignments or items. Several
 * flags and counts appear both on the nested review and on the wrapper, and each is a separate
 * settable property. Nothing in these classes computes one value from another, so whoever fills
 * them keeps them consistent.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Ixrovik.Models
{
    [PreserveNames]
    public class ErrorSummaryResponse
    {
        public string Summary { get; set; }
        /// <summary>
        /// The Newtonsoft and System.Text.Json attributes on Reason and Details both drop the
        /// property when it is null, so the JSON omits it under either serializer instead of
        /// writing "reason": null. Summary has no such attribute and is written even when null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string Reason { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string Details { get; set; }
    }

    [PreserveNames]
    public class ReviewDetailDto
    {
        public string ReviewId { get; set; }
        public string CollectionId { get; set; }
        public string Title { get; set; }
        public string Language { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// CreatedAt is non-nullable, so an unset value serializes as DateTime.MinValue;
        /// FinalDecisionDate and ExpiresAtUtc are nullable and can be written as null.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public string FinalDecision { get; set; }
        public DateTime? FinalDecisionDate { get; set; }
        public DateTime? ExpiresAtUtc { get; set; }
        /// <summary>
        /// IsExpired is a plain flag; nothing here derives it from ExpiresAtUtc, so the producer
        /// must set both.
        /// </summary>
        public bool IsExpired { get; set; }
        public bool RequiresSecret { get; set; }
        public int RequiredApprovals { get; set; }
        public bool UpdateWorkflowOnCompletion { get; set; }
        public bool ShareCommentsAndSuggestions { get; set; }
    }

    [PreserveNames]
    public class ReviewIndexAssignmentDto
    {
        public string AssignmentId { get; set; }
        public string ReviewId { get; set; }
        public string ReviewerEmail { get; set; }
        public string ReviewerName { get; set; }
        public string ReviewerUserName { get; set; }
        public DateTime? InvitationSentDate { get; set; }
        public string AssignedBy { get; set; }
        public DateTime AssignedAt { get; set; }
    }

    [PreserveNames]
    public class ReviewIndexItemDto
    {
        /// <summary>
        /// Pairs one review with its assignment rows; Assignments is null unless the producer sets
        /// it.
        /// </summary>
        public ReviewDetailDto Review { get; set; }
        public List<ReviewIndexAssignmentDto> Assignments { get; set; }
    }

    [PreserveNames]
    public class ReviewStatusResponse
    {
        public ReviewDetailDto Review { get; set; }
        /// <summary>
        /// Assignments and Items are List&lt;object&gt;, so their JSON shape is whatever runtime
        /// objects are put into them.
        /// </summary>
        public List<object> Assignments { get; set; }
        public List<object> Items { get; set; }
        /// <summary>
        /// RequiresSecret and Expired repeat information that Review also carries as RequiresSecret
        /// and IsExpired; the two copies are independent properties and can differ if they are set
        /// differently.
        /// </summary>
        public bool RequiresSecret { get; set; }
        public bool SecretValidated { get; set; }
        public bool Expired { get; set; }
    }

    [PreserveNames]
    public class ReviewerDto
    {
        public string Name { get; set; }
        public string Email { get; set; }
    }

    [PreserveNames]
    public class AssignmentDecisionDto
    {
        public string Store { get; set; }
        public string ItemId { get; set; }
        public string ItemLanguage { get; set; }
        /// <summary>
        /// ItemVersion is nullable, so a decision can be recorded without a version number.
        /// </summary>
        public int? ItemVersion { get; set; }
        public string Decision { get; set; }
        public DateTime? DecisionDate { get; set; }
    }

    [PreserveNames]
    public class AssignmentDataDto
    {
        public string AssignmentId { get; set; }
        public string ReviewerName { get; set; }
        public string ReviewerEmail { get; set; }
        public string ReviewerUserName { get; set; }
        public DateTime? InvitationSentDate { get; set; }
        public string AssignedBy { get; set; }
        public DateTime AssignedAt { get; set; }
        /// <summary>
        /// One entry per decision, each tagged with the store, item, language and optional version
        /// it applies to.
        /// </summary>
        public List<AssignmentDecisionDto> Decisions { get; set; }
        public bool SecretValidated { get; set; }
    }

    [PreserveNames]
    public class ReviewItemDataDto
    {
        public string Store { get; set; }
        public int? ItemVersion { get; set; }
        public string ItemId { get; set; }
        public string Language { get; set; }
        public bool IncludeSubitems { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// DecisionsCount is a plain int that defaults to 0, while CommentsCount and
        /// SuggestionsCount are nullable, so those two can be sent as null rather than 0.
        /// </summary>
        public int DecisionsCount { get; set; }
        public int? CommentsCount { get; set; }
        public int? SuggestionsCount { get; set; }
    }

    [PreserveNames]
    public class ReviewListReviewerDto
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string UserName { get; set; }
    }

    [PreserveNames]
    public class ReviewListItemDto
    {
        public string ReviewId { get; set; }
        public string Title { get; set; }
        public string Language { get; set; }
        /// <summary>
        /// The row carries both a single Language and a Languages list; they are filled separately.
        /// </summary>
        public List<string> Languages { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// ReviewersCount is set on its own and is not computed from the Reviewers list.
        /// </summary>
        public int ReviewersCount { get; set; }
        public List<ReviewListReviewerDto> Reviewers { get; set; }
        public int PagesCount { get; set; }
        /// <summary>
        /// Nullable so the row can carry null instead of a count; CommentsCount and
        /// SuggestionsCount below are non-nullable and default to 0.
        /// </summary>
        public int? CurrentUserDecisionsCount { get; set; }
        public int CommentsCount { get; set; }
        public int SuggestionsCount { get; set; }
        public string FinalDecision { get; set; }
        public DateTime? FinalDecisionDate { get; set; }
        public string Status { get; set; }
        public DateTime? ExpiresAtUtc { get; set; }
        public bool IsExpired { get; set; }
        public bool RequiresSecret { get; set; }
        public bool SecretValidated { get; set; }
        public int RequiredApprovals { get; set; }
        public bool UpdateWorkflowOnCompletion { get; set; }
    }
}
