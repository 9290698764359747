using System.Web.SessionState;

namespace System.Web.Mvc;

/// <summary>
/// Declares how a controller uses the session. The host keeps no classic session lock, so the
/// declaration is recorded for readers and changes nothing at dispatch.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public sealed class SessionStateAttribute : Attribute
{
    public SessionStateAttribute(SessionStateBehavior behavior)
    {
        Behavior = behavior;
    }

    public SessionStateBehavior Behavior { get; }
}
