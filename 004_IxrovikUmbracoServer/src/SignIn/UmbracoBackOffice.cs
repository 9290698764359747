namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>The addresses of an installation's back-office endpoints.</summary>
internal static class UmbracoBackOffice
{
    /// <summary>
    /// An absolute back-office path at an installation's origin; <c>null</c> when the origin is
    /// not an absolute address.
    /// </summary>
    public static Uri? At(string origin, string path) =>
        Uri.TryCreate(origin, UriKind.Absolute, out var installation) ? new Uri(installation, path) : null;
}
