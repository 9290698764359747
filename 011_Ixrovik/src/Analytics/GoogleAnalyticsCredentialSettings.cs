/*
 * Locates the credentials the analytics code reads: the Google Analytics connection string name
 * and credential, and per-project Microsoft Clarity tokens. The name comes from an optional
 * settings source, then from a host setting, then from a fixed default. ReadConnectionString then
 * reads the values from configured connection strings or, failing that, from prefixed environment
 * variables.
 */
using Ixrovik.Hosting;
using Ixrovik.Analytics.Google;
using Ixrovik.UrlProviders;

namespace Ixrovik.Analytics;

public class GoogleAnalyticsCredentialSettings
{
    public const string SettingsItemName = "Google Analytics";
    public const string CredentialFieldName = "Credential Connection String Name";
    public const string DefaultConnectionStringName = "ixrovik.google.analytics";
    public const string ConfigSettingName = "Ixrovik.Analytics.Google.CredentialConnectionStringName";

    /// <summary>
    /// Optional; when null, the name comes from host settings or the default.
    /// </summary>
    private readonly IGoogleAnalyticsSettingsSource? _source;

    public GoogleAnalyticsCredentialSettings(IGoogleAnalyticsSettingsSource? source = null)
    {
        _source = source;
    }

    public string GetConnectionStringName()
    {
        string? name = null;
        try
        {
            // Errors from the source are swallowed, so a failing source falls through to host
            // settings.
            name = _source?.GetCredentialConnectionStringName()?.Trim();
        }
        catch
        {
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            name = HostSettings.GetSetting(ConfigSettingName, DefaultConnectionStringName)?.Trim();
        }

        // A blank host setting still ends at the default name, so the result is never empty.
        return string.IsNullOrWhiteSpace(name) ? DefaultConnectionStringName : name!;
    }

    public string GetRevision()
    {
        try
        {
            // Returns empty text when there is no source, when it returns null or when it throws.
            return _source?.GetRevision() ?? "";
        }
        catch
        {
            return "";
        }
    }

    public GoogleCredentialReference? TryGetCredential(out string connectionStringName)
    {
        // The out name is set even when no credential is found, so callers can name the missing
        // entry.
        connectionStringName = GetConnectionStringName();
        string? value = ReadConnectionString(connectionStringName);
        // A blank value gives null without parsing.
        return string.IsNullOrWhiteSpace(value) ? null : GoogleCredentialReference.Parse(value);
    }

    /// <summary>
    /// Microsoft Clarity API token. Each Clarity project id reads its own connection string
    /// "ixrovik.clarity.{id}"; a bare "ixrovik.clarity" entry serves projects without an
    /// id-specific token. The value: the token itself or "Token=...".
    /// </summary>
    public static string? TryGetClarityToken(string projectId, out string connectionStringName)
    {
        connectionStringName = "ixrovik.clarity." + projectId;
        string? value = ReadConnectionString(connectionStringName);
        if (string.IsNullOrWhiteSpace(value))
        {
            value = ReadConnectionString("ixrovik.clarity");
            if (!string.IsNullOrWhiteSpace(value))
            {
                connectionStringName = "ixrovik.clarity";
            }
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // The recognized keys are Token, ApiToken and Secret, in any case, and the first matching
        // part wins. For example, "Mode=x;Token=abc" yields abc.
        foreach (var part in value.Split(';'))
        {
            var equals = part.IndexOf('=');
            if (equals > 0 && new[] { "Token", "ApiToken", "Secret" }.Contains(part[..equals].Trim(), StringComparer.OrdinalIgnoreCase))
            {
                return part[(equals + 1)..].Trim();
            }
        }

        // With no recognized key, a value containing ';' gives null, while a plain value is taken
        // whole as the token.
        return value.Contains(';') ? null : value.Trim();
    }

    private static string? ReadConnectionString(string name)
    {
        // Configured entries are matched by name ignoring case, and a blank value counts as
        // missing.
        var fromConfig = ConnectionStringConfigReader.Read(name, Array.Empty<string>()).FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
        if (!string.IsNullOrWhiteSpace(fromConfig))
        {
            return fromConfig;
        }

        var prefix = ConnectionStringConfigReader.HostEnvironmentPrefix;
        // Without a host environment prefix, environment variables are not consulted.
        if (string.IsNullOrEmpty(prefix))
        {
            return null;
        }

        // Tries the name as is, then with dots replaced by underscores, e.g. "ixrovik.clarity" as
        // "ixrovik_clarity" after the prefix.
        return Environment.GetEnvironmentVariable(prefix + name) ?? Environment.GetEnvironmentVariable(prefix + name.Replace('.', '_'));
    }
}
