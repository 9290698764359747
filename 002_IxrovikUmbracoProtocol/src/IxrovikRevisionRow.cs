using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace Ixrovik.Umbraco.Protocol
{
    /// <summary>One revision row, as the daemon returns it and as each adapter serves it to the other.</summary>
    /// <remarks>
    ///     <see cref="EntityType" /> rides along because it decides which kind of entity a row describes.
    /// </remarks>
    public sealed record IxrovikRevisionRow(
        System.Guid Id,
        string EntityType,
        long Revision,
        string ContentHash,
        string StateHash,
        int? VersionId,
        [property: JsonConverter(typeof(UtcInstantJsonConverter))]
        System.DateTimeOffset? UpdateDate,
        System.Guid? WriterUserKey,
        IReadOnlyList<string> Cultures,
        string Source,
        [property: JsonConverter(typeof(UtcInstantJsonConverter))]
        System.DateTimeOffset Utc);
}
