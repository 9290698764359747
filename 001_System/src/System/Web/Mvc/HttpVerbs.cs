namespace System.Web.Mvc;

/// <summary>
/// ASP.NET MVC's HTTP verb flags.
/// </summary>
[Flags]
public enum HttpVerbs
{
    /// <summary>
    /// Values are distinct bits, so verbs combine with bitwise OR, e.g. Get | Post is 0x0003.
    /// </summary>
    None = 0x0000,
    Get = 0x0001,
    Post = 0x0002,
    Put = 0x0004,
    Delete = 0x0008,
    Head = 0x0010,
    Patch = 0x0020,
    Options = 0x0040
}
