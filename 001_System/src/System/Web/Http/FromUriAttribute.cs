namespace System.Web.Http;

/// <summary>
/// Binds the parameter from the URL (route values and query string), never from the body.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
public sealed class FromUriAttribute : Attribute
{
}
