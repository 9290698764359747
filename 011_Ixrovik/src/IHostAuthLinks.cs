namespace Ixrovik;

/// <summary>
/// Provides the site's authentication UI links in a host-neutral form.
/// </summary>
public interface IHostAuthLinks
{
    /// <summary>
    /// Each property is a URL for one authentication page of the site.
    /// </summary>
    string LoginUrl { get; }
    string LogoutUrl { get; }
    string ChangePasswordUrl { get; }
}
