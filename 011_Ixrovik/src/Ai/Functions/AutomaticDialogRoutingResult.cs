/*
 * Mutable data holder pairing a target edit session with two boolean flags, with no logic of its
 * own.
 */
using Ixrovik.Ai;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    internal class AutomaticDialogRoutingResult
    {
        public EditSession TargetSession { get; set; }

        public bool WaitForAttachedBrowser { get; set; }

        public bool OfferedToWorker { get; set; }
    }
}
