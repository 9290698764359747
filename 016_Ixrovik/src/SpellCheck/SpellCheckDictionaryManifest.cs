/*
 * Fixed list of supported dictionary variants plus lookups over it. Each descriptor pairs an id
 * with its language, region and default flag, and with the relative paths of its affix, word-list
 * and license files. The catalog resolves requests through Find, and the downloader builds its
 * URLs from these paths.
 */
namespace Ixrovik.SpellCheck;

// The supported dictionary catalog. Paths are relative to the download base URL.
public sealed class SpellCheckDictionaryDescriptor
{
    public SpellCheckDictionaryDescriptor(
        string id,
        string language,
        string region,
        bool isDefaultForLanguage,
        string affPath,
        string dicPath,
        params string[] licensePaths)
    {
        Id = id;
        Language = language;
        Region = region;
        IsDefaultForLanguage = isDefaultForLanguage;
        AffPath = affPath;
        DicPath = dicPath;
        // An explicit null license array becomes empty, so LicensePaths is never null.
        LicensePaths = licensePaths ?? Array.Empty<string>();
    }

    public string Id { get; }

    public string Language { get; }

    public string Region { get; }

    public bool IsDefaultForLanguage { get; }

    public string AffPath { get; }

    public string DicPath { get; }

    public IReadOnlyList<string> LicensePaths { get; }
}

public static class SpellCheckDictionaryManifest
{
    /// <summary>
    /// Built once. Each language listed has exactly one default variant, and several German
    /// variants share one license path.
    /// </summary>
    public static IReadOnlyList<SpellCheckDictionaryDescriptor> All { get; } = new[]
    {
        new SpellCheckDictionaryDescriptor("en_US", "en", "US", true,
            "en/en_US.aff", "en/en_US.dic", "en/README_en_US.txt"),
        new SpellCheckDictionaryDescriptor("en_GB", "en", "GB", false,
            "en/en_GB.aff", "en/en_GB.dic", "en/README_en_GB.txt"),
        new SpellCheckDictionaryDescriptor("de_DE", "de", "DE", true,
            "de/de_DE_frami.aff", "de/de_DE_frami.dic", "de/README_de_DE_frami.txt"),
        new SpellCheckDictionaryDescriptor("de_AT", "de", "AT", false,
            "de/de_AT_frami.aff", "de/de_AT_frami.dic", "de/README_de_DE_frami.txt"),
        new SpellCheckDictionaryDescriptor("de_CH", "de", "CH", false,
            "de/de_CH_frami.aff", "de/de_CH_frami.dic", "de/README_de_DE_frami.txt"),
        new SpellCheckDictionaryDescriptor("fr_FR", "fr", "FR", true,
            "fr_FR/dictionaries/fr.aff", "fr_FR/dictionaries/fr.dic", "fr_FR/dictionaries/README_dict_fr.txt"),
        new SpellCheckDictionaryDescriptor("es_ES", "es", "ES", true,
            "es/es_ES.aff", "es/es_ES.dic", "es/README_hunspell_es.txt", "es/LICENSE.md"),
        new SpellCheckDictionaryDescriptor("it_IT", "it", "IT", true,
            "it_IT/it_IT.aff", "it_IT/it_IT.dic", "it_IT/README_it_IT.txt"),
        new SpellCheckDictionaryDescriptor("nl_NL", "nl", "NL", true,
            "nl_NL/nl_NL.aff", "nl_NL/nl_NL.dic", "nl_NL/README.md", "nl_NL/LICENSE.txt")
    };

    /// <summary>
    /// Trims and ignores case, so " en_us " finds en_US; null or whitespace gives null, as does an
    /// unknown id.
    /// </summary>
    public static SpellCheckDictionaryDescriptor? Find(string? id)
    {
        if (String.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        return All.FirstOrDefault(d => String.Equals(d.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Takes a bare language code: "DE" finds de_DE and "fr" finds fr_FR, while "de_DE" or an
    /// unlisted language gives null.
    /// </summary>
    public static SpellCheckDictionaryDescriptor? FindDefaultForLanguage(string? language)
    {
        if (String.IsNullOrWhiteSpace(language))
        {
            return null;
        }

        return All.FirstOrDefault(d => d.IsDefaultForLanguage && String.Equals(d.Language, language.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
