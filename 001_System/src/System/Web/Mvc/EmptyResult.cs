namespace System.Web.Mvc;

/// <summary>
/// A result that writes nothing: the action has already answered through the response, or the
/// answer is an empty body with whatever status the response carries.
/// </summary>
public class EmptyResult : ActionResult
{
    public override void ExecuteResult(ControllerContext context)
    {
    }
}
