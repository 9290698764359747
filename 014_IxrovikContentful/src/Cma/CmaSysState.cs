namespace Ixrovik.Contentful.Cma;

using System;
using System.Text.Json.Nodes;

/// <summary>
/// The lifecycle state Contentful reports for a CMA entry version.
/// </summary>
/// <param name="Version">The entry version captured with the document.</param>
/// <param name="PublishedVersion">The published display version, or <see langword="null" /> when unknown.</param>
/// <param name="PublishedAt">The publish timestamp captured with the document, or <see langword="null" />
/// when never published.</param>
/// <param name="ArchivedVersion">The archived display version, or <see langword="null" /> when unknown.</param>
public sealed record CmaSysState(
    int Version,
    int? PublishedVersion = null,
    DateTimeOffset? PublishedAt = null,
    int? ArchivedVersion = null)
{
    /// <summary>
    /// This key is looked up inside the sys object of an entry document, not among its fields.
    /// </summary>
    internal const string PublicationUnknownMarker = "ixrovikPublicationUnknown";

    /// <summary>
    /// Gets whether publication state could not be established.
    /// </summary>
    public bool PublicationUnknown { get; init; }

    internal static bool MarksPublicationUnknown(JsonObject? sys)
    {
        // Only a JSON boolean true marks publication as unknown; a missing sys object, a missing
        // key, false, a string "true" or any non-boolean value all read as known.
        return sys?[PublicationUnknownMarker] is JsonValue value &&
               value.TryGetValue<bool>(out bool unknown) &&
               unknown;
    }
}
