namespace Ixrovik.Umbraco.Protocol;

/// <summary>
///     The API route root and the route suffixes of the Ixrovik API.
/// </summary>
public static class IxrovikApiRoutes
{
    /// <summary>
    ///     The API root, without host or leading slash.
    /// </summary>
    public const string Root = "umbraco/ixrovik";

    /// <summary>The <c>status</c> suffix.</summary>
    public const string Status = "status";

    /// <summary>The <c>documents</c> suffix.</summary>
    public const string Documents = "documents";

    /// <summary>The <c>revisions</c> suffix.</summary>
    public const string Revisions = "revisions";

    /// <summary>The <c>parts</c> suffix.</summary>
    public const string Parts = "parts";

    /// <summary>The <c>routes</c> suffix.</summary>
    public const string Routes = "routes";

    /// <summary>The <c>schema</c> suffix.</summary>
    public const string Schema = "schema";

    /// <summary>The <c>subscriptions</c> suffix.</summary>
    public const string Subscriptions = "subscriptions";
}
