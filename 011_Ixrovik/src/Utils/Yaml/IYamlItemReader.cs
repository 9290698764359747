namespace Ixrovik.Utils.Yaml;

/// <summary>Exposes the retained SSC YamlDotNet state machine to native content providers.</summary>
public interface IYamlItemReader
{
    /// <summary>
    /// PeekMap does not consume the pair; ReadMap does. Each returns null when no pair is left.
    /// </summary>
    KeyValuePair<string, string>? PeekMap();
    KeyValuePair<string, string>? ReadMap();
    /// <summary>
    /// Reads the next pair and expects its key to be the given one.
    /// </summary>
    string ReadExpectedMap(string key);
    Guid ReadExpectedGuidMap(string key);
    /// <summary>
    /// Formats a message for use in parse errors.
    /// </summary>
    string CreateErrorMessage(string message);
}
