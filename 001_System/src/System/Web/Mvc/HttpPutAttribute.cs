namespace System.Web.Mvc;

/// <summary>
/// Restricts an action to HTTP PUT requests.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class HttpPutAttribute : ActionMethodSelectorAttribute
{
}
