/*
 * Builds the relative query for one user's membership in a space and reads the JSON the API
 * returns. AdminOf reports the admin flag of a single matching member, ListedOthers reports a
 * total above one, and UserIdOf extracts the id from a user document. Each reader returns null or
 * false on an unexpected shape instead of throwing.
 */
using System.Text.Json;

namespace Ixrovik.Contentful.Cma;

public static class ContentfulSpaceMembership
{
    public static string MemberPath(string spaceId, string userId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(spaceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        // The path has no leading slash. It filters on the linked user id and asks for at most one
        // item.
        return $"spaces/{Uri.EscapeDataString(spaceId)}/space_members?" +
               $"sys.user.sys.id={Uri.EscapeDataString(userId)}&limit=1";
    }

    /// <summary>
    /// Returns null unless there is exactly one item, any total present is the integer 1, and that
    /// member's linked user id equals userId ordinally. Admin is true or false only when it is a
    /// JSON boolean; a missing flag or any other type gives null.
    /// </summary>
    public static bool? AdminOf(JsonElement root, string userId)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("items", out JsonElement items)
            || items.ValueKind != JsonValueKind.Array
            || items.GetArrayLength() != 1)
            return null;
        if (root.TryGetProperty("total", out JsonElement total) &&
            (total.ValueKind != JsonValueKind.Number || !total.TryGetInt32(out int count) ||
             count != 1)) return null;
        JsonElement member = items[0];
        if (UserOf(member) != userId) return null;
        return member.TryGetProperty("admin", out JsonElement admin)
            ? admin.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null
            }
            : null;
    }

    /// <summary>
    /// Because MemberPath requests limit=1, a total of 2 or more shows that more members matched
    /// than were returned. A missing or non-integer total gives false.
    /// </summary>
    public static bool ListedOthers(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object &&
        root.TryGetProperty("total", out JsonElement total) &&
        total.ValueKind == JsonValueKind.Number && total.TryGetInt32(out int count) &&
        count > 1;

    /// <summary>
    /// A blank or non-string sys.id gives null.
    /// </summary>
    public static string? UserIdOf(JsonElement me) =>
        me.ValueKind == JsonValueKind.Object &&
        me.TryGetProperty("sys", out JsonElement sys) &&
        sys.ValueKind == JsonValueKind.Object &&
        sys.TryGetProperty("id", out JsonElement id) &&
        id.ValueKind == JsonValueKind.String &&
        !string.IsNullOrWhiteSpace(id.GetString())
            ? id.GetString()
            : null;

    private static string? UserOf(JsonElement member) =>
        member.ValueKind == JsonValueKind.Object &&
        member.TryGetProperty("sys", out JsonElement sys) &&
        sys.ValueKind == JsonValueKind.Object &&
        sys.TryGetProperty("user", out JsonElement user) &&
        user.ValueKind == JsonValueKind.Object &&
        user.TryGetProperty("sys", out JsonElement linked) &&
        linked.ValueKind == JsonValueKind.Object &&
        linked.TryGetProperty("id", out JsonElement id) &&
        id.ValueKind == JsonValueKind.String
            ? id.GetString()
            : null;
}
