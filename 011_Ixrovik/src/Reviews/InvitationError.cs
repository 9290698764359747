/*
 * Pairs an assignment ID with a message describing a failed invitation.
 */
namespace Ixrovik.Reviews
{
    public class InvitationError
    {
        public string AssignmentId { get; set; }
        public string Message { get; set; }
    }
}
