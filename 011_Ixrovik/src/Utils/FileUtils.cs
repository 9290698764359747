using System.IO;
using System.Web.Hosting;
using Ixrovik.Hosting;

namespace Ixrovik.Utils;

/// <summary>Physical paths of the application's files and of its data folder.</summary>
public static class FileUtils
{
    /// <summary>
    /// The physical path of an application-relative path ("~/x" or "/x"), or null before the host
    /// has set its content root.
    /// </summary>
    public static string MapPath(string path)
    {
        return HostingEnvironment.MapPath(path);
    }

    /// <summary>The physical path of <paramref name="relativePath"/> below the host's data folder.</summary>
    public static string MapDataPath(string relativePath)
    {
        return Path.Combine(HostSettings.Current.DataFolder, relativePath ?? string.Empty);
    }
}
