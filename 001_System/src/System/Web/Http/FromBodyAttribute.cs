namespace System.Web.Http;

/// <summary>
/// Binds the parameter from the request's JSON body as a whole.
/// </summary>
[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
public sealed class FromBodyAttribute : Attribute
{
}
