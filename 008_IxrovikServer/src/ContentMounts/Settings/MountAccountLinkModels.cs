namespace Ixrovik.Server.ContentMounts.Settings;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>What every mount of a CMS is connected to.</summary>
/// <param name="Complete">Whether every mount could be read.</param>
/// <param name="Rows">The mounts.</param>
/// <param name="ConnectedScopes">The connection target scopes some person here has connected their identity with, the identity only.</param>
internal sealed record MountAccountLinkListing(bool Complete, IReadOnlyList<MountAccountLinkRow> Rows, IReadOnlySet<string> ConnectedScopes);

/// <summary>One of a CMS's mounts and what it is connected to.</summary>
/// <param name="Provider">The kit, CMS and integration.</param>
/// <param name="Scope">The spelling whose ends identify the mount here, the only mount-specific part of a connection's state.</param>
/// <param name="State">One of the settled or transient mount states; settled source states still resolve.</param>
/// <param name="MountKeys">The mount's keys, the route-safe tokens accepted by Move.</param>
/// <param name="MountKey">The first mount key, the preferred Move key.</param>
/// <param name="StoreId">The CMS-recorded store id when the mount uses one; null when none was recorded.</param>
/// <param name="MountRevision">The current mount revision, as the connection's answers.</param>
/// <param name="LinkUrl">The connection endpoint for this mount, to be combined with the completion being returned to.</param>
/// <param name="StoreIds">The store ids of the people who may use a connection made here.</param>
/// <param name="Link">The connection state for the signed-in person, the link object the integration and the client read as one.</param>
internal sealed record MountAccountLinkRow(string Provider, string Scope, string State, IReadOnlyList<string> MountKeys, string MountKey, string? StoreId, int? MountRevision, string LinkUrl, IReadOnlyList<string> StoreIds, [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] MountAccountLinkState Link)
{
   /// <summary>The mount's own location.</summary>
   [JsonExtensionData]
   public Dictionary<string, object?> Location { get; init; } = new(StringComparer.Ordinal);
}
