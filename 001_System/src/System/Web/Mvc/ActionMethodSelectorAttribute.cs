namespace System.Web.Mvc;

/// <summary>
/// Base of the attributes that restrict which requests may select an action (the HTTP verb
/// attributes).
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public abstract class ActionMethodSelectorAttribute : Attribute
{
}
