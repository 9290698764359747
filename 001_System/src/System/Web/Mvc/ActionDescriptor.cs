using System.Reflection;

namespace System.Web.Mvc;

/// <summary>
/// Describes the action method the dispatcher selected, so filters can inspect its attributes.
/// </summary>
public class ActionDescriptor
{
    private readonly MethodInfo _method;

    public ActionDescriptor(MethodInfo method)
    {
        _method = method ?? throw new ArgumentNullException(nameof(method));
    }

    /// <summary>
    /// Whether the action method carries an attribute of <paramref name="attributeType"/>; with
    /// <paramref name="inherit"/>, attributes on overridden base methods count too.
    /// </summary>
    public virtual bool IsDefined(Type attributeType, bool inherit)
    {
        return _method.IsDefined(attributeType, inherit);
    }
}
