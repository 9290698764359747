using System.Collections.Generic;

namespace Ixrovik.Settings;

/// <summary>
/// One quick action button on the editor's home, built from a configured home quick action.
/// Settings holds the command parameters: booleans and integers typed, every other value as text.
/// </summary>
[PreserveNames]
public class HomeQuickActionDto
{
    public string Id { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string SvgIcon { get; set; }
    public string CommandType { get; set; }
    public int SortOrder { get; set; }
    public Dictionary<string, object> Settings { get; set; }
}
