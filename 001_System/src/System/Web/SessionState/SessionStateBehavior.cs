/*
 * Ways a request may use session state; Default is zero.
 */
namespace System.Web.SessionState
{
    public enum SessionStateBehavior
    {
        Default,
        Required,
        ReadOnly,
        Disabled
    }
}
