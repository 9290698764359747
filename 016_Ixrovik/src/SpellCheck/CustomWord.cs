namespace Ixrovik.SpellCheck;

/// <summary>
/// A word in a dictionary's editable supplement. The key is the normalized match form;
/// the word is retained as written.
/// </summary>
public sealed class CustomWord
{
    /// <summary>
    /// Key is the normalized form used for matching; Word keeps the spelling as entered.
    /// </summary>
    public CustomWord(string key, string word, DateTime createdUtc, string createdBy)
    {
        Key = key;
        Word = word;
        CreatedUtc = createdUtc;
        CreatedBy = createdBy;
    }

    public string Key { get; }
    public string Word { get; }
    public DateTime CreatedUtc { get; }
    public string CreatedBy { get; }
}
