using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Changes;

/// <summary>
/// What this service believes about its own recordings: for a delivery window, keyed by the workspace, source and
/// time of the delivery's first entry and bounded by the sequences of its first and last entries, whether the
/// window was the echo of the service's own edits.
/// </summary>
internal sealed class MagnoliaRecordings
{
    /// <summary>What this service currently believes it recorded, asked of the mount's one log.</summary>
    /// <param name="time">The clock the log's own record runs on; null runs on the provider process's own.</param>
    public MagnoliaRecordings(TimeProvider? time = null) =>
        _echoes = new RecordingEchoes<(string Workspace, string Source, string Time)>(time);

    /// <summary>True when this entry, and everything this service has recorded that falls before it, is already believed.</summary>
    /// <param name="first">The first entry of the delivery, the boundary the answer was recorded for.</param>
    /// <param name="last">The delivery's newest entry, asked as well — one watcher delivery can carry several ordinals, and a
    /// missing boundary once turned every same-ordinal event the watcher named onto a repeat of the first one.</param>
    /// <returns>True when the window is the service's own work belied.</returns>
    public bool IsEcho(ChangeEntry first, ChangeEntry last) =>
        first.At is not null && _echoes.IsEcho((first.Workspace, first.Source, first.At), first.Seq, last.Seq);

    /// <summary>
    /// Remembers that the mount's log answered the window the given delivery's name and timestamp and the entries
    /// it recorded said, revising the answer when a later reading says otherwise: an answer whose window reaches
    /// back across an entry that predates something remembered has to say so now.
    /// </summary>
    /// <param name="first">The first entry the delivery named, the boundary of the asking.</param>
    /// <param name="last">The delivery's newest entry, the other boundary of the asking.</param>
    /// <param name="echo">True when every one of the entries was this service's own edit.</param>
    public void Note(ChangeEntry first, ChangeEntry last, bool echo)
    {
        // A delivery with no time has no key to be remembered under, so it is neither noted nor,
        // in IsEcho, ever treated as an echo.
        if (first.At is null) return;
        _echoes.Note((first.Workspace, first.Source, first.At), first.Seq, last.Seq, echo);
    }

    /// <summary>What has been answered, by the coordinates the log is asked by.</summary>
    private readonly RecordingEchoes<(string Workspace, string Source, string Time)> _echoes;
}
