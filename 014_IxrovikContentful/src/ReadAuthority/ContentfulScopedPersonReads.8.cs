#nullable enable
using System;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Contentful.Reader;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Contentful.ReadAuthority;

internal sealed partial class ContentfulScopedPersonReads {
    // Where a paged read resumes: offsets, totals, cursors and whether each is whole.
    private sealed partial record ContinuationState;

    // The outcome of resolving a content path: the item it names, or why it was refused.
    [SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
    internal sealed record PathLookup(System.Nullable<Guid> ItemId, ContentPathRefusal? Refusal) {
        /// <summary>
        /// Builds a refusal with no item: ItemId is always null here, so callers can tell a refused
        /// path by Refusal being set rather than by checking the id.
        /// </summary>
        internal static PathLookup Refused(ContentPathRefusalKind kind, string message) => new(null, new ContentPathRefusal(kind, message));
    }
}
