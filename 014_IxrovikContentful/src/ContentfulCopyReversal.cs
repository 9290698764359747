/*
 * Immutable record pairing a read-only list of copied entries with two settings.
 */
using System.Collections.Generic;

namespace Ixrovik.Contentful;

internal sealed record ContentfulCopyReversal(
    IReadOnlyList<ContentfulCopiedEntry> Deleted,
    string Stop,
    bool VisibleOnly);
