/*
 * Response shapes returned to the client for toggling a favorite and for assigning reviewers in
 * bulk. A bulk result reports a success flag, a count of successful assignments, any error
 * messages, and one invitation link per assignment, which pairs the assignment id and reviewer
 * email with a URL.
 */
using System.Collections.Generic;

namespace Ixrovik.Models
{
    
    [PreserveNames]
    public class ToggleFavoriteResponse
    {
        public bool Success { get; set; }
        public bool IsFavorite { get; set; }
        public string Message { get; set; }
    }

    [PreserveNames]
    public class BulkAssignmentResponse
    {
        public bool Success { get; set; }
        public int SuccessfulCount { get; set; }
        /// <summary>
        /// Errors and InvitationLinks have no initializer, so they stay null unless the producer
        /// sets them.
        /// </summary>
        public List<string> Errors { get; set; }
        public List<ReviewInvitationLink> InvitationLinks { get; set; }
    }

    public class ReviewInvitationLink
    {
        public string AssignmentId { get; set; }
        public string ReviewerEmail { get; set; }
        public string Url { get; set; }
    }
}
