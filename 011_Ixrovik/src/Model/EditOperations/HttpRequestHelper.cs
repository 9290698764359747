using Ixrovik.Content;
using Ixrovik.Operations;

namespace Ixrovik.Model.EditOperations;

/// <summary>Request-bound state for work that runs after its request ended.</summary>
public static class HttpRequestHelper
{
    /// <summary>
    /// Binds the person the request served and its edit session to the rest of the current
    /// (detached) flow, so what the worker stores is attributed and read as the request would.
    /// </summary>
    public static void RebindRequestSlots(ActingSubject person, EditSession session)
    {
        PersonReadRoute.CaptureServingPerson(person);
        if (session != null)
        {
            // The ambient session lasts for the rest of this flow; the flow ends with the worker.
            _ = new EditSessionContextSwitcher(session);
        }
    }
}
