using System.Globalization;

namespace Ixrovik.Typo3.Protocol;

/// <summary>
/// The <c>typo3-ext</c> connector's paths and queries that carry a mutation, a subscription or a
/// tree window in them, each relative to the connector's root; queries are written exactly as they
/// are sent and signed.
/// </summary>
public static class ConnectorPaths
{
    /// <summary>The outcome of the mutation <paramref name="mutation"/>.</summary>
    public static string MutationOf(Guid mutation) => "mutations/" + mutation.ToString("D");

    /// <summary>The change subscription <paramref name="subscription"/>.</summary>
    public static string Subscription(string subscription) =>
        "subscriptions/" + Uri.EscapeDataString(subscription ?? throw new ArgumentNullException(nameof(subscription)));

    /// <summary>One window of a page's children in one language: <c>parent</c>, <c>language</c>, <c>offset</c> and <c>limit</c>.</summary>
    public static string TreeQuery(long parent, int language, int offset, int limit) =>
        string.Create(CultureInfo.InvariantCulture, $"parent={parent}&language={language}&offset={offset}&limit={limit}");

    /// <summary>The query of the backend page a person links their backend user on: the workspace and the attempt.</summary>
    public static string SignInQuery(long workspace, string attempt) =>
        string.Create(CultureInfo.InvariantCulture, $"workspace={workspace}&attempt=")
        + Uri.EscapeDataString(attempt ?? throw new ArgumentNullException(nameof(attempt)));
}
