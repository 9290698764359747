/*
 * Distinguishes workflow commands scoped to item access from those scoped to state.
 */
using Ixrovik.Content.Contracts;

namespace Ixrovik.Content.Workflows
{
    public enum WorkflowCommandScope
    {
        ItemAccess = 0,
        State = 1
    }
}
