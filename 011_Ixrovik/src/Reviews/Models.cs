/*
 * Plain data shapes for reviews, with no logic of their own. A Review belongs to a collection
 * through CollectionId, and each ReviewAssignment points back to its review through ReviewId. Each
 * ReviewDecision points to an assignment through AssignmentId and names one item by store, id,
 * language and version. ReviewWithAssignments pairs one review with its assignment list.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Reviews;

public class Review
{
    public Guid ReviewId { get; set; }
    public Guid CollectionId { get; set; }
    public string? Title { get; set; }
    public string? Language { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? FinalDecision { get; set; }
    public DateTime? FinalDecisionDate { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public string? SecretHash { get; set; }
    public int? RequiredApprovals { get; set; }
    public bool UpdateWorkflowOnCompletion { get; set; }
    public bool ShareCommentsAndSuggestions { get; set; }
}

public class ReviewAssignment
{
    public Guid AssignmentId { get; set; }
    public Guid ReviewId { get; set; }
    public string? ReviewerEmail { get; set; }
    public string? ReviewerName { get; set; }
    public string? ReviewerUserName { get; set; }
    public DateTime? InvitationSentDate { get; set; }
    public string? AssignedBy { get; set; }
    public DateTime AssignedAt { get; set; }
    public Guid? LinkToken { get; set; }
}

public class ReviewDecision
{
    /// <summary>
    /// Initialised with null! so the compiler accepts a non-nullable string that is only filled
    /// after construction; it stays null until it is set.
    /// </summary>
    public string Store { get; set; } = null!;
    public Guid DecisionId { get; set; }
    public Guid AssignmentId { get; set; }
    public Guid ItemId { get; set; }
    public string? ItemLanguage { get; set; }
    public int? ItemVersion { get; set; }
    public string? Decision { get; set; }
    public DateTime DecisionDate { get; set; }
}

public class ReviewWithAssignments
{
    public Review Review { get; set; } = null!;
    public List<ReviewAssignment> Assignments { get; set; } = null!;
}
