namespace Ixrovik.Settings;

/// <summary>
/// One help topic offered on the editor's home: a title and description to show, and the prompt
/// the assistant is started with when the topic is chosen.
/// </summary>
[PreserveNames]
public class HelpTopicDto
{
    public string Id { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string Prompt { get; set; }
}
