/*
 * Wraps a Hunspell word list built from a .dic and .aff file pair, and exposes spelling checks,
 * capped suggestions and any warnings from parsing the affix data. Before loading, the code-pages
 * encoding provider is registered once per process, because Hunspell files may declare legacy
 * encodings that .NET does not provide by default. Instances can only be created through
 * LoadFromFiles.
 */
using System.Text;
using WeCantSpell.Hunspell;

namespace Ixrovik.SpellCheck;

/// <summary>
/// Immutable adapter around a WeCantSpell Hunspell word list.
/// </summary>
public sealed class HunspellSpellDictionary : ISpellDictionary
{
    private static readonly object EncodingSync = new();
    private static bool _encodingsRegistered;
    private readonly WordList _wordList;

    public IReadOnlyList<string> Warnings { get; private set; } = Array.Empty<string>();

    private HunspellSpellDictionary(WordList wordList)
    {
        _wordList = wordList ?? throw new ArgumentNullException(nameof(wordList));
    }

    public static HunspellSpellDictionary LoadFromFiles(string dicPath, string affPath)
    {
        if (string.IsNullOrWhiteSpace(dicPath))
            throw new ArgumentException("Dictionary path is required.", nameof(dicPath));
        if (string.IsNullOrWhiteSpace(affPath))
            throw new ArgumentException("Affix path is required.", nameof(affPath));

        EnsureEncodings();
        // Both streams are disposed when the method returns, which is safe because
        // CreateFromStreams has already built the word list from them.
        using var dic = File.OpenRead(dicPath);
        using var aff = File.OpenRead(affPath);
        var wordList = WordList.CreateFromStreams(dic, aff);
        return new HunspellSpellDictionary(wordList)
        {
            Warnings = ReadWarnings(wordList)
        };
    }

    public bool Check(string word)
    {
        // Null or empty input counts as correctly spelled.
        if (string.IsNullOrEmpty(word)) return true;
        return _wordList.Check(word);
    }

    public IReadOnlyList<string> Suggest(string word, int max)
    {
        if (string.IsNullOrEmpty(word) || max <= 0) return Array.Empty<string>();
        // Take stops the suggestion sequence after max items; for example, max 3 yields at most
        // three suggestions.
        return _wordList.Suggest(word).Take(max).ToList();
    }

    private static IReadOnlyList<string> ReadWarnings(WordList wordList)
    {
        // Any failure while reading warnings gives an empty list instead of failing the load.
        try
        {
            var warnings = wordList.Affix?.Warnings;
            return warnings is null ? Array.Empty<string>() : warnings.ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static void EnsureEncodings()
    {
        lock (EncodingSync)
        {
            // Checking the flag under the lock keeps registration to a single call, even when
            // loads run concurrently.
            if (_encodingsRegistered) return;
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _encodingsRegistered = true;
        }
    }
}
