/*
 * Hands OnActionExecuting the controller context, the action descriptor and the action's parameter
 * dictionary, which is stored as given rather than copied. Result starts null and is settable, and
 * HttpContext throws when ControllerContext is null.
 */
using System.Collections.Generic;

namespace System.Web.Mvc;

public class ActionExecutingContext
{
    public ActionExecutingContext(
        ControllerContext controllerContext,
        ActionDescriptor actionDescriptor,
        IDictionary<string, object> actionParameters)
    {
        ControllerContext = controllerContext;
        ActionDescriptor = actionDescriptor;
        ActionParameters = actionParameters;
    }

    public ControllerContext ControllerContext { get; }
    public ActionDescriptor ActionDescriptor { get; }
    public IDictionary<string, object> ActionParameters { get; }
    public HttpContextBase HttpContext => ControllerContext.HttpContext;
    public ActionResult Result { get; set; }
}
