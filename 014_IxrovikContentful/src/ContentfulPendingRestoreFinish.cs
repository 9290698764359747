/*
 * Immutable record holding a restored entry, its JSON payload, finish and warning, plus two
 * CmaEntry callbacks that are only stored here, not run.
 */
using System;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Contentful.Cma;

namespace Ixrovik.Contentful;

internal sealed record ContentfulPendingRestoreFinish(
    ContentEditCoordinate Coordinate,
    string EntryId,
    CmaEntry Restored,
    JsonObject Payload,
    ContentfulRestoreFinish Finish,
    string Warning,
    Action<CmaEntry> Validate,
    Action<CmaEntry> Accepted);
