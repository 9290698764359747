using System.Globalization;

namespace Ixrovik.Magnolia.Protocol;

/// <summary>
/// The connector's endpoint paths that carry a node, a version, a mutation or a subscription in
/// them, each relative to the connector's root.
/// </summary>
public static class ConnectorPaths
{
    /// <summary>The longest version name a path carries.</summary>
    private const int MaxVersionIdLength = 64;

    /// <summary>The outcome of the mutation <paramref name="mutation"/>.</summary>
    public static string Mutation(Guid mutation) => "mutations/" + mutation.ToString("D");

    /// <summary>The state of the job <paramref name="job"/>.</summary>
    public static string Job(string job) =>
        "jobs/" + Uri.EscapeDataString(job ?? throw new ArgumentNullException(nameof(job)));

    /// <summary>The stored bytes of the node <paramref name="uuid"/> of <paramref name="workspace"/>.</summary>
    public static string Binary(string workspace, string uuid) => Node(workspace, uuid) + "/binary";

    /// <summary>The saved versions of the node <paramref name="uuid"/> of <paramref name="workspace"/>.</summary>
    public static string Versions(string workspace, string uuid) => Node(workspace, uuid) + "/versions";

    /// <summary>The node <paramref name="uuid"/> of <paramref name="workspace"/> as its version <paramref name="versionId"/> froze it.</summary>
    public static string Version(string workspace, string uuid, string versionId) =>
        IsVersionId(versionId)
            ? Versions(workspace, uuid) + "/" + versionId
            : throw new ArgumentException("A version name is required.", nameof(versionId));

    /// <summary>The restore of a version of the node <paramref name="uuid"/> of <paramref name="workspace"/>.</summary>
    public static string Restore(string workspace, string uuid) => Node(workspace, uuid) + "/restore";

    /// <summary>The change subscription <paramref name="subscription"/>.</summary>
    public static string Subscription(string subscription) =>
        "subscriptions/" + Uri.EscapeDataString(subscription ?? throw new ArgumentNullException(nameof(subscription)));

    /// <summary>
    /// Whether <paramref name="text"/> is a version name a path may carry: letters, digits,
    /// dashes and underscores, no dot, no slash, never empty.
    /// </summary>
    public static bool IsVersionId(string? text) =>
        !string.IsNullOrEmpty(text)
        && text.Length <= MaxVersionIdLength
        && text.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>One node's path: its workspace and its identity, each escaped.</summary>
    private static string Node(string workspace, string uuid) =>
        string.Create(CultureInfo.InvariantCulture, $"nodes/{Uri.EscapeDataString(workspace)}/{Uri.EscapeDataString(uuid)}");
}
