namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The refusal a connection makes.
/// </summary>
public sealed class UmbracoConnectionRefusedException(string reason, string message, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>The machine-readable reason.</summary>
    public string Reason { get; } = !string.IsNullOrWhiteSpace(reason) ? reason : throw new ArgumentException("A refusal is named.", nameof(reason));

    /// <summary>The site mount key, when one is known; otherwise null.</summary>
    public string? SiteMountKey { get; init; }
}
