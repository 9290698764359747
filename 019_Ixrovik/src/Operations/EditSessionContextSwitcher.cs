/*
 * Pushes an edit session onto the Sitecore Switcher stack when constructed, making it the current
 * value for this switcher type.
 */
using Sitecore.Common;

namespace Ixrovik.Operations
{
    public class EditSessionContextSwitcher : Switcher<EditSession, EditSessionContextSwitcher>
    {
        public EditSessionContextSwitcher(EditSession session)
        {
            Enter(session);
        }

        private static void Enter(EditSession objectToSwitchTo)
        {
            var stack = GetStack(true);
            stack.Push(objectToSwitchTo);
        }
    }
}
