namespace Ixrovik.Analytics.Google;

/// <summary>
/// Where the Google access token comes from, as named by a connection string:
/// "KeyFile=path/to/key.json" for a service-account key file, or "UseMetadataServer=true" for the
/// Google Cloud metadata server (keyless).
/// </summary>
public class GoogleCredentialReference
{
    private GoogleCredentialReference(GoogleCredentialKind kind, string keyFilePath)
    {
        Kind = kind;
        KeyFilePath = keyFilePath;
    }

    public GoogleCredentialKind Kind { get; }

    /// <summary>
    /// The service-account key file; null for the metadata server.
    /// </summary>
    public string KeyFilePath { get; }

    /// <summary>
    /// Reads a connection string of "key=value" parts separated by semicolons; keys are matched
    /// ignoring case. A key file wins over the metadata server when both are given.
    /// </summary>
    public static GoogleCredentialReference Parse(string connectionString)
    {
        string keyFile = null;
        bool useMetadataServer = false;
        foreach (var part in (connectionString ?? "").Split(';'))
        {
            var equals = part.IndexOf('=');
            if (equals <= 0)
            {
                continue;
            }

            var key = part[..equals].Trim();
            var value = part[(equals + 1)..].Trim();
            if (string.Equals(key, "KeyFile", StringComparison.OrdinalIgnoreCase))
            {
                keyFile = value;
            }
            else if (string.Equals(key, "UseMetadataServer", StringComparison.OrdinalIgnoreCase))
            {
                useMetadataServer = bool.TryParse(value, out var flag) && flag;
            }
        }

        if (!string.IsNullOrWhiteSpace(keyFile))
        {
            return new GoogleCredentialReference(GoogleCredentialKind.ServiceAccountKey, keyFile);
        }

        if (useMetadataServer)
        {
            return new GoogleCredentialReference(GoogleCredentialKind.MetadataServer, null);
        }

        throw new GoogleCredentialException("The Google credential connection string names neither a key file (KeyFile=...) nor the metadata server (UseMetadataServer=true).");
    }
}
