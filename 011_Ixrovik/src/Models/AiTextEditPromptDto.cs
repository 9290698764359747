#nullable disable
namespace Ixrovik.Models;

/// <summary>One configured AI text edit prompt as the editor's menu shows it.</summary>
[PreserveNames]
public class AiTextEditPromptDto
{
    public string Id { get; set; }
    public string Label { get; set; }
    public string Icon { get; set; }
    public string Instruction { get; set; }
    public int ResultCount { get; set; }
}
