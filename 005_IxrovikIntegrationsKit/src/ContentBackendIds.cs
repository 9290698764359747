namespace Ixrovik.Integrations.Kit;

/// <summary>
/// The backend ids an integration's stores are addressed by: a function of the integration and the store id alone,
/// so every process that mounts a store names its backend alike.
/// </summary>
public static class ContentBackendIds
{
    /// <summary>The backend id of the contract backend an <paramref name="integration"/> composes for <paramref name="storeId"/>.</summary>
    /// <example><c>Contract("typo3", "typo3:main")</c> is <c>typo3-contract:typo3:main</c>.</example>
    public static string Contract(string integration, string storeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(integration);
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        return integration + "-contract:" + storeId;
    }
}
