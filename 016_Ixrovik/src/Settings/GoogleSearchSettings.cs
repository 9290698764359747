namespace Ixrovik.Settings;

/// <summary>
/// Custom Search API key and engine id behind the app's built-in search.
/// </summary>
public class GoogleSearchSettings
{
    /// <summary>Google API key.</summary>
    public string? ApiKey { get; set; }

    /// <summary>Custom Search engine id.</summary>
    public string? SearchEngineId { get; set; }

    /// <summary>Copy including all fields.</summary>
    public GoogleSearchSettings Clone() => (GoogleSearchSettings)MemberwiseClone();
}
