namespace Ixrovik.Settings;

/// <summary>
/// A source of help topics for the settings engine.
/// </summary>
public interface IHelpTopicSource
{
    /// <summary>The topics this source contributes.</summary>
    List<HelpTopicDto> GetHelpTopics();
}
