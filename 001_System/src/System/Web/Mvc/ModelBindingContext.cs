namespace System.Web.Mvc;

/// <summary>
/// What a model binder is asked to bind: the parameter's type and name, and where binding errors
/// go.
/// </summary>
public class ModelBindingContext
{
    public Type ModelType { get; set; }

    public string ModelName { get; set; }

    public ModelStateDictionary ModelState { get; } = new ModelStateDictionary();
}
