using System;
using System.Reflection;

using Microsoft.AspNetCore.Http;

namespace Ixrovik.Server.Web.Mvc.Hosting;

/// <summary>
/// Records which controller and action method the dispatcher resolved for
/// the current request. The Of/Declares helpers read it back from the
/// request's features and check the action for an attribute.
/// </summary>
public sealed class MvcDispatchedAction
{
    /// <summary>
    /// Both arguments are required, so Of never yields a record with a null Action.
    /// </summary>
    public MvcDispatchedAction(Type controller, MethodInfo action)
    {
        Controller = controller ?? throw new ArgumentNullException(nameof(controller));
        Action = action ?? throw new ArgumentNullException(nameof(action));
    }

    public Type Controller { get; }
    public MethodInfo Action { get; }

    /// <summary>
    /// Null when the context is null or the dispatcher attached no record to this request.
    /// </summary>
    public static MvcDispatchedAction Of(HttpContext context)
    {
        return context?.Features.Get<MvcDispatchedAction>();
    }

    public static bool Declares<TAttribute>(HttpContext context)
        where TAttribute : Attribute
    {
        var dispatched = Of(context);

        // Attributes declared on overridden base methods count too, because inherit is true. False
        // when nothing was dispatched.
        return dispatched?.Action.GetCustomAttribute<TAttribute>(inherit: true) != null;
    }
}
