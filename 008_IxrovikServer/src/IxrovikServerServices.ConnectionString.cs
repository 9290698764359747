using Microsoft.Extensions.Configuration;

namespace Ixrovik.Server;

public static partial class IxrovikServerServices
{
    /// <summary>
    /// Host connection string for Ixrovik SQL: <c>ConnectionStrings:ixrovik</c>, falling back to <c>ConnectionStrings:master</c>.
    /// </summary>
    public static string? IxrovikConnectionString(IConfiguration configuration)
    {
        // A connection string set to an empty string is not null, so it does not fall back to
        // master. AddIxrovikServer then refuses it as whitespace.
        return configuration.GetConnectionString("ixrovik") ?? configuration.GetConnectionString("master");
    }
}
