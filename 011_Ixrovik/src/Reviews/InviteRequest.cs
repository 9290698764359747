/*
 * Carries the assignment IDs named in an invitation request.
 */
using System.Collections.Generic;

namespace Ixrovik.Reviews
{
    public class InviteRequest
    {
        public List<string> AssignmentIds { get; set; }
    }
}
