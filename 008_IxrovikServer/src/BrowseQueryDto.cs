/*
 * Immutable records for the browse API, nested so that a roots response holds integrations, each
 * holding its roots. Types and entries responses pair their list with a truncation flag.
 * BrowseTypeDto is the only record built from a domain object, turning a content query type's
 * roles into camel-cased names.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Server;

/// <summary>
/// Wire shapes for the browse API — read-only navigation of the
/// source space (roots → types → entries).
/// </summary>
internal sealed record BrowseRootsResponse(IReadOnlyList<BrowseIntegrationDto> Integrations);

internal sealed record BrowseIntegrationDto(
    string Id,
    string Name,
    string Kind,
    string Health,
    string HealthDetail,
    IReadOnlyList<BrowseRootDto> Roots);

internal sealed record BrowseRootDto(
    string ItemId,
    string Path,
    string Database,
    string Kind,
    string? Name,
    string BrowseShape,
    bool Queryable);

internal sealed record BrowseTypesResponse(IReadOnlyList<BrowseTypeDto> Types, bool Truncated);

internal sealed record BrowseTypeDto(
    string Id,
    string Name,
    IReadOnlyList<string>? Roles = null)
{
    /// <summary>
    /// A null role list and an empty one both become null.
    /// </summary>
    internal static BrowseTypeDto Of(Ixrovik.Content.ContentQueryType type) =>
        new(
            type.Id,
            type.Name,
            type.Roles is { Count: > 0 } roles
                ? roles.Select(RoleName).ToList()
                : null);

    internal static string RoleName(Ixrovik.Content.Contracts.ContentWellKnownType role)
    {
        string name = role.ToString();
        // Lowercases only the first character of the enum member name, so a member named
        // PageLayout gives "pageLayout".
        return char.ToLowerInvariant(name[0]) + name[1..];
    }
}

internal sealed record BrowseEntriesResponse(
    int? Total,
    bool Truncated,
    IReadOnlyList<BrowseEntryDto> Rows,
    string? Continuation = null);
