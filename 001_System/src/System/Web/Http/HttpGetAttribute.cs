namespace System.Web.Http;

/// <summary>
/// Restricts an action to HTTP GET requests.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class HttpGetAttribute : Attribute
{
}
