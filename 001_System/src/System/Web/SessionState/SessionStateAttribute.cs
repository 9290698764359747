namespace System.Web.SessionState
{
    /// <summary>
    /// The MVC session declaration under the session-state namespace, for callers that name it
    /// there; it is <see cref="System.Web.Mvc.SessionStateAttribute"/> itself.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class SessionStateAttribute : System.Web.Mvc.SessionStateAttribute
    {
        public SessionStateAttribute(SessionStateBehavior behavior)
            : base(behavior)
        {
        }
    }
}
