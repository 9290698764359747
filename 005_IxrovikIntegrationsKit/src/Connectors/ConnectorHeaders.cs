/*
 * Names the refusal reasons and the request headers connectors use; the signing scheme checks an
 * extra-line header against the shared prefix here.
 */
namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>The reasons a connector gives for refusing a connection.</summary>
public static class ConnectionRefusals
{
    public const string Unauthorized = "unauthorized";
    public const string ConnectorMissing = "connector-missing";
    public const string InstallationChanged = "installation-changed";
    public const string InstallationServedElsewhere = "installation-served-elsewhere";
    public const string SchemaUnusable = "schema-unusable";
    public const string ConnectorUnreadable = "connector-unreadable";
}

/// <summary>The headers a connector request carries.</summary>
public static class ConnectorHeaders
{
    public const string KeyId = "X-Ixrovik-KeyId";
    public const string Timestamp = "X-Ixrovik-Ts";
    public const string Nonce = "X-Ixrovik-Nonce";
    public const string Subject = "X-Ixrovik-Subject";
    public const string Mutation = "X-Ixrovik-Mutation";
    public const string Signature = "X-Ixrovik-Sig";
    public const string Refusal = "X-Ixrovik-Refusal";
    /// <summary>
    /// Each header above begins with this prefix, and SignedRequestScheme rejects an extra-line
    /// header that does not, comparing case-sensitively with ordinal rules, so "x-ixrovik-..."
    /// fails.
    /// </summary>
    public const string Prefix = "X-Ixrovik-";
}
