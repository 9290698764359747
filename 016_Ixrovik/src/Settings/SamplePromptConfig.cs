namespace Ixrovik.Settings;

/// <summary>A prompt offered as an example to start a conversation with.</summary>
public class SamplePromptConfig
{
    /// <summary>Structural name; breaks ties in <see cref="SortOrder"/>.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Position in the list, ascending.</summary>
    public int SortOrder { get; set; }

    /// <summary>Makes a shallow copy of the value.</summary>
    public SamplePromptConfig Clone() => (SamplePromptConfig)MemberwiseClone();
}
