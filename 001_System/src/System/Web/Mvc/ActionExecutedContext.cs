/*
 * Hands OnActionExecuted the controller context, the action descriptor and any exception given at
 * construction. ExceptionHandled and Result are settable, and HttpContext throws when
 * ControllerContext is null.
 */
namespace System.Web.Mvc;

public class ActionExecutedContext
{
    public ActionExecutedContext(
        ControllerContext controllerContext,
        ActionDescriptor actionDescriptor,
        Exception exception)
    {
        ControllerContext = controllerContext;
        ActionDescriptor = actionDescriptor;
        Exception = exception;
    }

    public ControllerContext ControllerContext { get; }
    public ActionDescriptor ActionDescriptor { get; }
    public HttpContextBase HttpContext => ControllerContext.HttpContext;
    public Exception Exception { get; }
    public bool ExceptionHandled { get; set; }
    public ActionResult Result { get; set; }
}
