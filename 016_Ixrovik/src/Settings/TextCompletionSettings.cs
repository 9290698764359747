/*
 * Clone is a shallow memberwise copy, which suffices because both properties are value types.
 */
namespace Ixrovik.Settings;

public class TextCompletionSettings
{
    public TextCompletionSettings Clone()
    {
        return (TextCompletionSettings)MemberwiseClone();
    }

    public int MaximumWordsSuggestedAtOnce { get; set; } = 30;

    public SettingsId? ModelId { get; set; }
}
