namespace System.Web.Mvc;

/// <summary>
/// The outcome of an action: the dispatcher executes it against the controller context once the
/// action and its filters have run.
/// </summary>
public abstract class ActionResult
{
    public abstract void ExecuteResult(ControllerContext context);
}
