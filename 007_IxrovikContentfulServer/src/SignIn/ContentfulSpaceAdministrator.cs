using System.Text.Json;
using Ixrovik.Contentful.Cma;
using Ixrovik.Server.Security.SignIn;

namespace Ixrovik.Contentful.Server.SignIn;

/// <summary>
/// Contentful's answer for the provider-neutral space administrator: whether the signing-in
/// person is an <c>Admin</c> of a space, read from their space membership. The wire layer is the
/// shared <see cref="ContentfulSpaceMembership"/>; the answer vocabulary is the universal
/// <see cref="CmsAdministratorRole"/>.
/// </summary>
internal static class ContentfulSpaceAdministrator
{
    /// <summary>This CMS's word for a space administrator (<see cref="CmsAdministratorRole"/>).</summary>
    public const string RoleName = "Contentful space Admin";

    /// <summary>The membership read path, relative to the management base.</summary>
    public static string MemberPath(string spaceId, string userId) =>
        ContentfulSpaceMembership.MemberPath(spaceId, userId);

    /// <summary>The universal answer for one signing-in CMA user in one space document.</summary>
    public static CmsAdministratorRole RoleOf(JsonElement root, string userId) =>
        ContentfulSpaceMembership.AdminOf(root, userId) switch
        {
            true => CmsAdministratorRole.Held,
            false => CmsAdministratorRole.NotHeld,
            null => CmsAdministratorRole.Unknown,
        };

    /// <summary>Whether the carrier listed members who are not the signing-in person (diagnostics).</summary>
    public static bool ListedOthers(JsonElement root) => ContentfulSpaceMembership.ListedOthers(root);
}
