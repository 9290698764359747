using System.Text.Json;
using System.Text.Json.Serialization;
using Ixrovik.Extensions.Changes;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// How many deliveries and edits are still waiting, and since when the oldest of each has waited.
/// </summary>
internal sealed record OutsideEditWaiting(
    int DeliveriesWaiting,
    DateTime? WaitingSinceUtc,
    int EditsNotRecorded,
    DateTime? NotRecordedSinceUtc);
