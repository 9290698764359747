namespace System.Web.Mvc;

/// <summary>
/// Explicit action name on MVC actions, for cases where the C# method name
/// does not match the URL segment.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class ActionNameAttribute : Attribute
{
    /// <summary>
    /// Name is stored as given; null is not rejected here.
    /// </summary>
    public ActionNameAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
}
