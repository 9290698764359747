/*
 * A JSON status record in which the positional members map to named fields, unrecognised fields
 * are kept in Other, and JournalReady is computed rather than serialized.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Umbraco.Protocol;

public sealed record IxrovikStatus(
    string Package,
    string Version,
    string Umbraco,
    IxrovikUmbracoAudit UmbracoAudit,
    string ServerRole,
    IxrovikContentSettings Content,
    IxrovikMountStatus Mount,
    Guid? Installation,
    IxrovikDatabaseStatus Database,
    IxrovikJournalStatus Journal,
    IxrovikWriterBoundary WriterBoundary,
    IxrovikOidcStatus Oidc,
    JsonElement? Errors)
{
    /// <summary>
    /// Collects every JSON property that matches no member, so extra status fields survive a round
    /// trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Other { get; init; }

    /// <summary>
    /// False unless Journal is present and its Ok is true, and JsonIgnore keeps this derived flag
    /// out of the JSON.
    /// </summary>
    [JsonIgnore]
    public bool JournalReady => Journal?.Ok == true;
}
