using System.Web.Hosting;

namespace System.Web;

/// <summary>
/// The server helpers of the classic request context.
/// </summary>
public class HttpServerUtilityBase
{
    /// <summary>
    /// Maps a virtual path to its physical path below the content root
    /// (see <see cref="HostingEnvironment.MapPath"/>).
    /// </summary>
    public string MapPath(string path)
    {
        return HostingEnvironment.MapPath(path);
    }
}
