/*
 * Immutable result of adding a custom word: an added flag and an existing-word string.
 */
namespace Ixrovik.SpellCheck;

public sealed class CustomWordAddResult
{
    public CustomWordAddResult(bool added, string existingWord)
    {
        Added = added;
        ExistingWord = existingWord;
    }

    public bool Added { get; }
    public string ExistingWord { get; }
}
