using Ixrovik.Extensions.Changes;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// An item's field values as read at one revision, keyed by locale and field id: the baseline an
/// outside edit is measured from, or the state it ended in.
/// </summary>
internal sealed record ObservedState(
    RevisionIdentity Revision,
    IReadOnlyDictionary<(string Locale, string FieldId), string> Values);
