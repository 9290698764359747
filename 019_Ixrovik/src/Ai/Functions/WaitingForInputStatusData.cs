/*
 * Status payload whose State defaults to "waitingForInput", with optional DialogType and Title.
 */
namespace Ixrovik.Ai.Functions
{
    [PreserveNames]
    public class WaitingForInputStatusData
    {
        public string State { get; set; } = "waitingForInput";
        public string DialogType { get; set; }
        public string Title { get; set; }
    }
}
