namespace System.Web.Mvc;

/// <summary>
/// A public controller method that is not an action: the dispatcher never selects it.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class NonActionAttribute : Attribute
{
}
