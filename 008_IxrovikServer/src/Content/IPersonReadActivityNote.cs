namespace Ixrovik.Server.Content;

/// <summary>
/// One content read, described for the activity line a diagnostics page shows.
/// </summary>
public interface IPersonReadActivityNote
{
    /// <summary>
    /// The line describing one read.
    /// </summary>
    string Describe();
}
