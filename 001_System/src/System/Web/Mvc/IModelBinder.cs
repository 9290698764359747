namespace System.Web.Mvc;

/// <summary>
/// Binds an action parameter from an HTTP request.
/// </summary>
public interface IModelBinder
{
    /// <summary>
    /// Returns null when no value can be bound for the parameter.
    /// </summary>
    object? BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext);
}
