namespace Ixrovik.Analytics.Google
{
    /// <summary>A Search Console property the credential is listed on, with its permission level.</summary>
    public class SearchConsoleSite
    {
        public string SiteUrl { get; set; }
        public string PermissionLevel { get; set; }
    }
}
