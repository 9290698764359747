/*
 * Pairs a target edit session with a flag for waiting on an attached browser.
 */
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    internal class AutomaticDialogRoutingResult
    {
        public EditSession TargetSession { get; set; }

        public bool WaitForAttachedBrowser { get; set; }
    }
}
