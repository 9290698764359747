namespace System.Web.Mvc;

/// <summary>
/// Restricts an action to HTTP POST requests.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class HttpPostAttribute : ActionMethodSelectorAttribute
{
}
