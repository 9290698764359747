namespace Ixrovik.Contentful;

/// <summary>
/// The Contentful data regions and each region's API hosts: <c>Global</c> (the default, also
/// taken for a blank or unknown name) and <c>EU</c>.
/// </summary>
public static class ContentfulRegions
{
    public const string Global = "Global";
    public const string Eu = "EU";

    /// <summary>The region a configured name stands for.</summary>
    public static string Normalize(string? region) =>
        string.Equals(region?.Trim(), Eu, StringComparison.OrdinalIgnoreCase) ? Eu : Global;

    public static string DeliveryApiBaseUrl(string? region) => Host("cdn", region);

    public static string PreviewApiBaseUrl(string? region) => Host("preview", region);

    public static string ManagementApiBaseUrl(string? region) => Host("api", region);

    public static string UploadApiBaseUrl(string? region) => Host("upload", region);

    public static string GraphQLApiBaseUrl(string? region) => Host("graphql", region);

    public static string WebAppBaseUrl(string? region) => Host("app", region);

    public static string AuthorizationEndpoint(string? region) => Host("be", region) + "/oauth/authorize";

    public static string TokenEndpoint(string? region) => Host("be", region) + "/oauth/token";

    /// <summary>Whether a configured URL is only the global region's default for that API.</summary>
    public static bool IsGlobalDefault(string value, Func<string, string> regionDefault) =>
        string.Equals(value.Trim().TrimEnd('/'), regionDefault(Global), StringComparison.OrdinalIgnoreCase);

    private static string Host(string service, string? region) =>
        Normalize(region) == Eu
            ? "https://" + service + ".eu.contentful.com"
            : "https://" + service + ".contentful.com";
}
