namespace System.Web.Mvc;

/// <summary>
/// Restricts an action to HTTP DELETE requests.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class HttpDeleteAttribute : ActionMethodSelectorAttribute
{
}
