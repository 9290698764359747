using System.Diagnostics;
using Ixrovik.Server.Content;

namespace Ixrovik.Contentful.Server.Reads;

/// <summary>
/// Writes one person-read outcome onto the request's trace activity, so a diagnostics view of the
/// request shows how each store's read session was opened or refused.
/// </summary>
internal static class PersonReadActivity
{
    /// <summary>The name of the event each note is written under.</summary>
    internal const string EventName = "ixrovik.person-read";

    /// <summary>
    /// Adds the note as an event of the current activity, tagged with the store; without a current
    /// activity nothing is written and the note is not described.
    /// </summary>
    public static void Note(string storeId, IPersonReadActivityNote note)
    {
        ArgumentNullException.ThrowIfNull(note);
        if (Activity.Current is not { } activity)
        {
            return;
        }

        activity.AddEvent(new ActivityEvent(EventName, tags: new ActivityTagsCollection
        {
            ["store"] = storeId,
            ["read"] = note.Describe(),
        }));
    }
}
