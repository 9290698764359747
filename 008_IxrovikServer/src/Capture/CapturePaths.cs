namespace Ixrovik.Server.Capture;

/// <summary>
/// The paths of the capture worker protocol: pairing, and everything under the worker prefix.
/// The controller page is not one of them. Paths compare case-insensitively, as the worker API
/// routes them.
/// </summary>
internal static class CapturePaths
{
    public const string Pair = "/ixrovik/capture/pair";

    public const string WorkerPrefix = "/ixrovik/capture/worker";

    public static bool IsWorkerProtocolPath(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        var route = path.Length > 1 ? path.TrimEnd('/') : path;
        return string.Equals(route, Pair, StringComparison.OrdinalIgnoreCase)
            || string.Equals(route, WorkerPrefix, StringComparison.OrdinalIgnoreCase)
            || route.StartsWith(WorkerPrefix + "/", StringComparison.OrdinalIgnoreCase);
    }
}
