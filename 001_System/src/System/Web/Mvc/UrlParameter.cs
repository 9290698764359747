namespace System.Web.Mvc;

/// <summary>
/// The placeholder a route default uses for an optional URL parameter; the dispatcher drops a
/// value still holding it, so the action sees the parameter as absent.
/// </summary>
public sealed class UrlParameter
{
    public static readonly UrlParameter Optional = new UrlParameter();

    private UrlParameter()
    {
    }

    public override string ToString()
    {
        return string.Empty;
    }
}
