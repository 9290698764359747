/*
 * Serves the check, suggest and word-list requests: each trims and validates the language,
 * resolves it to a dictionary descriptor, asks the catalog for the installation state and handle,
 * loads that dictionary's custom words and returns a revision token made of the install id and the
 * custom words version. Text checking tokenizes each text and tests every word first against the
 * custom set, then against a shared two-generation cache of dictionary answers, and only then
 * against the dictionary itself. Word edits go to the store and then invalidate the cached custom
 * word set, so the revision returned afterwards reflects the edit. Reloads and dictionary-change
 * events clear the answer cache, whose entries hold only for one installation.
 */
using System.Collections.Concurrent;
using System.Text;

namespace Ixrovik.SpellCheck;

/// <summary>
/// Checks text against the hunspell dictionaries, applies the custom word lists, manages
/// word-list edits and provides the service status.
/// </summary>
public sealed class SpellCheckService
{
    private readonly SpellCheckDictionaryCatalog _catalog;
    private readonly ICustomWordStore _wordStore;
    /// <summary>
    /// Per-dictionary custom word sets, built from the same store and options; every add, remove
    /// and reload invalidates the affected entry.
    /// </summary>
    private readonly CustomWordCache _customWords;
    private readonly ISpellCheckOptionsProvider _options;
    private readonly ITraceLog _traceLog;
    /// <summary>
    /// Shared across requests and texts. It holds only dictionary answers, never custom-word hits,
    /// because its key carries the install id but not the custom words version.
    /// </summary>
    private readonly BoundedCheckCache _checkCache;

    public SpellCheckService(
        SpellCheckDictionaryCatalog catalog,
        ICustomWordStore wordStore,
        ISpellCheckOptionsProvider options,
        ITraceLog traceLog,
        Func<DateTime>? utcNow = null)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _wordStore = wordStore ?? throw new ArgumentNullException(nameof(wordStore));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        _customWords = new CustomWordCache(wordStore, options, utcNow);
        // The capacity is read from the options on each size check, with a floor of 1000, so a
        // setting of 0 or 200 still allows 1000 entries per generation.
        _checkCache = new BoundedCheckCache(() => Math.Max(1000, _options.Get().CheckCacheCapacity));

        // Reinstalling a dictionary changes its spellings, so results cached against the old
        // files must not be served for the new one.
        _catalog.DictionaryChanged += _ => _checkCache.Clear();
    }

    /// <summary>Checks several texts against one language. Positions are char offsets.</summary>
    public async Task<SpellCheckResponse> CheckAsync(
        SpellCheckRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request == null)
            throw new SpellCheckRequestException("Request body is required.");

        var language = RequireLanguage(request.Language);
        var options = _options.Get();
        // A missing Texts array counts as empty, passes both limits and yields an empty Results
        // array when the dictionary is available.
        var texts = request.Texts ?? Array.Empty<SpellCheckTextItem>();
        if (texts.Length > options.MaxTextsPerRequest)
            throw new SpellCheckRequestException($"At most {options.MaxTextsPerRequest} texts may be checked per request.");

        // Null items and null texts count as zero characters. The sum uses the full lengths before
        // any per-text cut, so two texts of 6000 characters exceed a total limit of 10000 even
        // though each may later be cut shorter.
        long total = 0;
        foreach (var item in texts)
            total += item?.Text?.Length ?? 0;
        if (total > options.MaxTotalTextLength)
            throw new SpellCheckRequestException($"At most {options.MaxTotalTextLength} characters may be checked per request.");

        var descriptor = SpellCheckLanguageResolver.Resolve(language);
        var response = new SpellCheckResponse { Language = language };
        // An unknown language is not an error: the response carries "unsupported" and a revision
        // built from "none" and the empty custom words version, without touching the catalog or
        // the store.
        if (descriptor == null)
        {
            response.Status = "unsupported";
            response.Revision = BuildRevision(null, CustomWordsVersion.Empty);
            return response;
        }

        response.DictionaryId = descriptor.Id;
        var state = _catalog.GetState(descriptor.Id, out var handle);
        // Custom words are loaded even when the dictionary is not available, so the revision
        // always carries the current custom words version.
        var customWords = await GetCustomWordsAsync(descriptor.Id).ConfigureAwait(false);
        response.Revision = BuildRevision(handle?.Installation.InstallId, customWords.Version);
        response.Status = ToCheckStatus(state);
        // Without an available handle, Results stays unset and only status and revision are
        // returned.
        if (state != SpellCheckDictionaryState.Available || handle == null)
            return response;

        var results = new SpellCheckTextResult[texts.Length];
        for (var i = 0; i < texts.Length; i++)
        {
            // Cancellation is observed only between texts; a text already being checked runs to
            // its end.
            cancellationToken.ThrowIfCancellationRequested();
            var item = texts[i];
            // A null item becomes a result with an empty key and no misspellings.
            results[i] = CheckText(item?.Key ?? string.Empty, item?.Text, descriptor.Id, handle, customWords, options);
        }

        response.Results = results;
        return response;
    }

    /// <summary>Suggests corrections for a word.</summary>
    public async Task<SpellSuggestResponse> SuggestAsync(SpellSuggestRequest request)
    {
        if (request == null)
            throw new SpellCheckRequestException("Request body is required.");

        var language = RequireLanguage(request.Language);
        var word = (request.Word ?? string.Empty).Trim();
        if (word.Length == 0)
            throw new SpellCheckRequestException("A word is required.");

        var descriptor = SpellCheckLanguageResolver.Resolve(language);
        var response = new SpellSuggestResponse { Word = word };
        if (descriptor == null)
        {
            response.Status = "unsupported";
            response.Revision = BuildRevision(null, CustomWordsVersion.Empty);
            return response;
        }

        response.DictionaryId = descriptor.Id;
        var state = _catalog.GetState(descriptor.Id, out var handle);
        var customWords = await GetCustomWordsAsync(descriptor.Id).ConfigureAwait(false);
        response.Revision = BuildRevision(handle?.Installation.InstallId, customWords.Version);
        response.Status = ToCheckStatus(state);
        if (state != SpellCheckDictionaryState.Available || handle == null)
            return response;

        // A fresh memo, since IsCorrect requires one; the single word still goes through the
        // custom words and the shared answer cache.
        var memo = new Dictionary<string, bool>(StringComparer.Ordinal);
        response.IsCorrect = IsCorrect(word, descriptor.Id, handle, customWords, memo);
        if (!response.IsCorrect)
        {
            // A value of 0 or less is raised to 1. Twice the cap is requested because blank
            // entries, the word itself and duplicates are filtered out before Take: with
            // MaxSuggestions 5 the dictionary is asked for 10 and at most 5 remain.
            var max = Math.Max(1, _options.Get().MaxSuggestions);
            response.Suggestions = handle.Dictionary.Suggest(word, max * 2)
                .Where(s => !string.IsNullOrWhiteSpace(s) && !string.Equals(s, word, StringComparison.Ordinal))
                .Distinct(StringComparer.Ordinal)
                .Take(max)
                .ToArray();
        }

        return response;
    }

    /// <summary>Lists the custom words of a language.</summary>
    public async Task<SpellCheckWordsResponse> ListWordsAsync(string language)
    {
        var normalized = RequireLanguage(language);
        var descriptor = SpellCheckLanguageResolver.Resolve(normalized);
        var response = new SpellCheckWordsResponse { Language = normalized };
        if (descriptor == null)
        {
            response.Revision = BuildRevision(null, CustomWordsVersion.Empty);
            return response;
        }

        response.DictionaryId = descriptor.Id;
        // The listed words come straight from the store, while the revision is built from the
        // cached set's version.
        var words = await _wordStore.ListAsync(descriptor.Id).ConfigureAwait(false);
        var customWords = await GetCustomWordsAsync(descriptor.Id).ConfigureAwait(false);
        // The state is not needed here; a null handle puts "none" into the revision.
        _catalog.GetState(descriptor.Id, out var handle);
        response.Revision = BuildRevision(handle?.Installation.InstallId, customWords.Version);
        // Sorted case-insensitively by the stored display form.
        response.Words = words
            .OrderBy(w => w.Word, StringComparer.OrdinalIgnoreCase)
            .Select(w => new SpellCheckWordDto { Word = w.Word, Created = w.CreatedUtc, CreatedBy = w.CreatedBy })
            .ToArray();
        return response;
    }

    /// <summary>Adds a word to the custom word list of a language.</summary>
    public async Task<SpellCheckWordMutationResponse> AddWordAsync(string language, string word, string createdBy)
    {
        var normalizedLanguage = RequireLanguage(language);
        var descriptor = SpellCheckLanguageResolver.Resolve(normalizedLanguage);
        if (descriptor == null)
        {
            return new SpellCheckWordMutationResponse
            {
                Success = false,
                Message = "No dictionary is available for '" + normalizedLanguage + "'.",
                Revision = BuildRevision(null, CustomWordsVersion.Empty)
            };
        }

        // The policy yields the display form to store and the key the store is indexed by; a
        // rejected word returns the policy's reason as the message.
        if (!SpellCheckWordPolicy.TryNormalizeCustomWord(
            word,
            out var displayWord,
            out var key,
            out var rejectReason))
        {
            return new SpellCheckWordMutationResponse
            {
                Success = false,
                DictionaryId = descriptor.Id,
                Message = rejectReason,
                Revision = await GetRevisionAsync(descriptor.Id).ConfigureAwait(false)
            };
        }

        // A blank creator is recorded as "unknown".
        var result = await _wordStore.AddAsync(
            descriptor.Id,
            key,
            displayWord,
            string.IsNullOrWhiteSpace(createdBy) ? "unknown" : createdBy).ConfigureAwait(false);

        // Invalidated whether or not the word was added, and before the revision is read, so
        // GetRevisionAsync does not work from the set cached before the add.
        _customWords.Invalidate(descriptor.Id);
        var revision = await GetRevisionAsync(descriptor.Id).ConfigureAwait(false);

        // A duplicate reports the spelling already stored, falling back to the submitted display
        // form.
        if (!result.Added)
        {
            return new SpellCheckWordMutationResponse
            {
                Success = false,
                DictionaryId = descriptor.Id,
                Word = result.ExistingWord ?? displayWord,
                Message = "The word is already in the dictionary as '" + (result.ExistingWord ?? displayWord) + "'.",
                Revision = revision
            };
        }

        return new SpellCheckWordMutationResponse
        {
            Success = true,
            DictionaryId = descriptor.Id,
            Word = displayWord,
            Revision = revision
        };
    }

    /// <summary>Removes a word from the custom word list of a language.</summary>
    public async Task<SpellCheckWordMutationResponse> RemoveWordAsync(string language, string word)
    {
        var normalizedLanguage = RequireLanguage(language);
        var descriptor = SpellCheckLanguageResolver.Resolve(normalizedLanguage);
        if (descriptor == null)
        {
            return new SpellCheckWordMutationResponse
            {
                Success = false,
                Message = "No dictionary is available for '" + normalizedLanguage + "'.",
                Revision = BuildRevision(null, CustomWordsVersion.Empty)
            };
        }

        // Removal goes by key alone, so any spelling that normalizes to the same key removes the
        // entry; blank input gives an empty key and is rejected before the store is touched.
        var key = SpellCheckWordPolicy.NormalizeKey(word);
        if (key.Length == 0)
        {
            return new SpellCheckWordMutationResponse
            {
                Success = false,
                DictionaryId = descriptor.Id,
                Message = "A word is required.",
                Revision = await GetRevisionAsync(descriptor.Id).ConfigureAwait(false)
            };
        }

        var removed = await _wordStore.RemoveAsync(descriptor.Id, key).ConfigureAwait(false);
        _customWords.Invalidate(descriptor.Id);
        // Word echoes the trimmed input, not the stored form.
        return new SpellCheckWordMutationResponse
        {
            Success = removed,
            DictionaryId = descriptor.Id,
            Word = word?.Trim(),
            Message = removed ? null : "The word was not in the dictionary.",
            Revision = await GetRevisionAsync(descriptor.Id).ConfigureAwait(false)
        };
    }

    /// <summary>Reports the dictionaries and their state.</summary>
    public async Task<SpellCheckStatusResponse> GetStatusAsync()
    {
        var options = _options.Get();
        var response = new SpellCheckStatusResponse
        {
            Enabled = options.Enabled,
            DictionaryFolder = options.DictionaryFolder,
            DictionaryBaseUrl = options.ResolveBaseUrl(),
            SourceRef = options.ResolveSourceRef()
        };

        var dictionaries = new List<SpellCheckDictionaryStatusDto>();
        // Dictionaries are handled one after another, each awaiting its custom words for the count
        // and the revision.
        foreach (var info in _catalog.GetStatuses())
        {
            dictionaries.Add(await ToStatusDtoAsync(info, options.Enabled).ConfigureAwait(false));
        }

        response.Dictionaries = dictionaries.ToArray();
        return response;
    }

    /// <summary>Starts the download of a dictionary and reports its state afterwards.</summary>
    public async Task<SpellCheckDictionaryStatusDto> DownloadAsync(string dictionaryId, bool force, CancellationToken cancellationToken)
    {
        var info = await _catalog.ForceDownloadAsync(dictionaryId, force, cancellationToken).ConfigureAwait(false);
        return await ToStatusDtoAsync(info, _options.Get().Enabled).ConfigureAwait(false);
    }

    /// <summary>Re-reads the manifest and the installed dictionaries.</summary>
    public async Task<SpellCheckStatusResponse> ReloadAsync()
    {
        // The catalog is reloaded first, then the custom word sets and cached answers are dropped,
        // so the status built afterwards reads the new state.
        _catalog.Reload();
        _customWords.InvalidateAll();
        _checkCache.Clear();
        return await GetStatusAsync().ConfigureAwait(false);
    }

    private SpellCheckTextResult CheckText(
        string key,
        string? text,
        string dictionaryId,
        SpellDictionaryHandle handle,
        CustomWordSet customWords,
        SpellCheckOptions options)
    {
        var result = new SpellCheckTextResult { Key = key };
        // Null or empty text returns only the key; Misspellings, Truncated and CheckedLength keep
        // their defaults.
        if (string.IsNullOrEmpty(text))
            return result;

        var value = text!;
        var cut = value.Length;
        var truncated = false;
        // A text over MaxTextLength is cut at FindCutPoint: a limit of 4 on "ab cd ef" cuts at 2,
        // so only "ab" is checked.
        if (value.Length > options.MaxTextLength)
        {
            cut = FindCutPoint(value, options.MaxTextLength);
            truncated = true;
        }

        // Because examined is a prefix of the text, token offsets are also offsets in the original
        // text.
        var examined = cut == value.Length ? value : value.Substring(0, cut);
        var tokens = SpellCheckTokenizer.Tokenize(examined);

        // Words are checked once per text, not at every occurrence.
        var memo = new Dictionary<string, bool>(StringComparer.Ordinal);
        var misspellings = new List<SpellCheckRange>();
        foreach (var token in tokens)
        {
            // A hyphen together with the word forms an ordinary word ("-auftrag",
            // "NORMA-"), so such tokens are half words which are not to be marked.
            if (IsCorrect(token.Word, dictionaryId, handle, customWords, memo))
                continue;

            // Tried only after the bare word fails; the hyphenated form shares the memo.
            var withHyphen = WithSuspensionHyphen(examined, token);
            if (withHyphen != null && IsCorrect(withHyphen, dictionaryId, handle, customWords, memo))
                continue;

            misspellings.Add(new SpellCheckRange { Start = token.Start, End = token.End, Word = token.Word });
            // Reaching the cap stops the scan and pulls CheckedLength back to the end of the last
            // recorded word: with a cap of 3 and misspellings ending at 4, 10 and 17,
            // CheckedLength becomes 17. A cap of zero or less still records the first misspelling,
            // since the test follows the Add.
            if (misspellings.Count >= options.MaxMisspellingsPerText)
            {
                cut = token.End;
                truncated = true;
                break;
            }
        }

        result.Misspellings = misspellings.ToArray();
        result.Truncated = truncated;
        // Equals the full text length when nothing was cut.
        result.CheckedLength = cut;
        return result;
    }

    /// <summary>
    /// The word attached to a hyphen directly in front of or after it, or <c>null</c> when
    /// no hyphen is attached. Hyphenation and suspension points are not part of the word,
    /// but they still form an ordinary one with it: <c>"-auftrag"</c>, <c>"NORMA-"</c>.
    /// </summary>
    private static string? WithSuspensionHyphen(string text, SpellToken token)
    {
        // The trailing hyphen is tested first and counts only when followed by the end of the text
        // or by a character that is neither letter nor digit: "Auftrags- und" gives "Auftrags-". A
        // hyphen between two word characters does not arrive here, because the tokenizer keeps it
        // inside the token.
        var after = token.End;
        if (after < text.Length && IsHyphen(text[after]) &&
            (after + 1 == text.Length || !char.IsLetterOrDigit(text[after + 1])))
        {
            return token.Word + '-';
        }

        // Tested only when no trailing hyphen matched; the hyphen must start the text or follow a
        // non-letter, non-digit character, as in " -auftrag".
        var before = token.Start - 1;
        if (before >= 0 && IsHyphen(text[before]) &&
            (before == 0 || !char.IsLetterOrDigit(text[before - 1])))
        {
            // Both the ASCII hyphen and U+2011 are accepted, but the candidate always gets the
            // ASCII '-'.
            return '-' + token.Word;
        }

        return null;
    }

    private static bool IsHyphen(char c) => c == '-' || c == '\u2011';

    private bool IsCorrect(
        string word,
        string dictionaryId,
        SpellDictionaryHandle handle,
        CustomWordSet customWords,
        Dictionary<string, bool> memo)
    {
        // The memo is keyed by the exact word, ordinally, so "Haus" and "haus" are looked up
        // separately.
        if (memo.TryGetValue(word, out var known))
            return known;

        var normalized = SpellCheckWordPolicy.NormalizeKey(word);
        // Custom words match by normalized key and are memoized only for this text, not in the
        // shared cache, since the lists change without a new install id.
        if (customWords.Contains(normalized))
        {
            memo[word] = true;
            return true;
        }

        // The answers are cached per dictionary installation. The install id is part of the
        // key, so a reinstalled dictionary is never answered from the old cache.
        var cacheKey = dictionaryId + '@' + handle.Installation.InstallId + '\n' + word;
        if (!_checkCache.TryGet(cacheKey, out var correct))
        {
            // On a miss, an NFC-normalized form with normalized apostrophes is checked too, but
            // only if it differs; the combined answer is stored under the original word's key.
            correct = handle.Dictionary.Check(word);
            if (!correct)
            {
                // Retry with the apostrophes normalized, in case the dictionary knows only one variant.
                var alternate = SpellCheckWordPolicy.NormalizeApostrophes(word.Normalize(NormalizationForm.FormC));
                if (!string.Equals(alternate, word, StringComparison.Ordinal))
                    correct = handle.Dictionary.Check(alternate);
            }

            // Both positive and negative answers are cached.
            _checkCache.Set(cacheKey, correct);
        }

        memo[word] = correct;
        return correct;
    }

    /// <summary>
    /// Finds the cut point for the character cap: the last whitespace at or before the limit,
    /// otherwise the limit itself, moved back a character when it would split a surrogate pair.
    /// </summary>
    public static int FindCutPoint(string text, int max)
    {
        // A limit of zero or less cuts everything; a limit at or beyond the length keeps the whole
        // text.
        if (max <= 0)
            return 0;
        if (max >= text.Length)
            return text.Length;

        // Index max is the first excluded character, so whitespace there is a valid cut: "ab cd
        // ef" with max 5 finds the space at 5 and keeps "ab cd". Index 0 is never tested, so the
        // result is at least 1 here.
        for (var i = max; i > 0; i--)
        {
            if (char.IsWhiteSpace(text[i]))
                return i;
        }

        // With no whitespace the hard limit is used: for a surrogate pair at 3 and 4 and a limit
        // of 4, the cut moves to 3 and keeps the pair together.
        var cut = max;
        if (char.IsLowSurrogate(text[cut]) && cut > 0 && char.IsHighSurrogate(text[cut - 1]))
            cut--;
        return cut;
    }

    private async Task<CustomWordSet> GetCustomWordsAsync(string dictionaryId)
    {
        try
        {
            return await _customWords.GetAsync(dictionaryId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Checking has to keep working without the custom words.
            _traceLog.Warn<SpellCheckService>(
                "Custom words for " + dictionaryId + " could not be loaded; checking without them. " + ex.Message);
            // The empty set carries the Empty version, so the revision then looks like a
            // dictionary without custom words; only the exception message is logged.
            return new CustomWordSet(new HashSet<string>(StringComparer.Ordinal), CustomWordsVersion.Empty);
        }
    }

    private async Task<string> GetRevisionAsync(string dictionaryId)
    {
        // The state is ignored; the install id of any returned handle goes into the revision.
        _catalog.GetState(dictionaryId, out var handle);
        var customWords = await GetCustomWordsAsync(dictionaryId).ConfigureAwait(false);
        return BuildRevision(handle?.Installation.InstallId, customWords.Version);
    }

    /// <summary>
    /// The revision includes the install id only for an Available dictionary, while InstallId
    /// itself is always reported.
    /// </summary>
    private async Task<SpellCheckDictionaryStatusDto> ToStatusDtoAsync(SpellCheckDictionaryStatusInfo info, bool enabled)
    {
        var customWords = await GetCustomWordsAsync(info.Id).ConfigureAwait(false);
        return new SpellCheckDictionaryStatusDto
        {
            Id = info.Id,
            Language = info.Language,
            Region = info.Region,
            IsDefaultForLanguage = info.IsDefaultForLanguage,
            Status = ToDictionaryStatus(info.State, enabled),
            Revision = BuildRevision(
                info.State == SpellCheckDictionaryState.Available ? info.InstallId : null,
                customWords.Version),
            InstallId = info.InstallId,
            SourceRef = info.SourceRef,
            LicenseFile = info.LicenseFile,
            DownloadedUtc = info.DownloadedUtc,
            LastError = info.LastError,
            NextRetryUtc = info.NextRetryUtc,
            CustomWordCount = customWords.Keys.Count
        };
    }

    private static string RequireLanguage(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
            throw new SpellCheckRequestException("A language is required.");

        // Null or whitespace-only input is a request error; otherwise the trimmed value is
        // returned.
        return language!.Trim();
    }

    /// <summary>The revision token: the installed dictionary plus the custom words version.</summary>
    public static string BuildRevision(string? installId, CustomWordsVersion version)
    {
        // The token has the form "installId:versionToken"; a null or empty id becomes "none" and a
        // null version the Empty one.
        return (string.IsNullOrEmpty(installId) ? "none" : installId) + ':' + (version ?? CustomWordsVersion.Empty).Token;
    }

    private static string ToCheckStatus(SpellCheckDictionaryState state)
    {
        switch (state)
        {
            case SpellCheckDictionaryState.Available:
                return "available";
            // Check and suggest responses report Missing as "downloading"; the status report keeps
            // the two apart.
            case SpellCheckDictionaryState.Missing:
            case SpellCheckDictionaryState.Downloading:
                return "downloading";
            case SpellCheckDictionaryState.Unsupported:
                return "unsupported";
            // Any other state, including values added later, becomes "unavailable".
            default:
                return "unavailable";
        }
    }

    private static string ToDictionaryStatus(SpellCheckDictionaryState state, bool enabled)
    {
        switch (state)
        {
            case SpellCheckDictionaryState.Available:
                return "available";
            case SpellCheckDictionaryState.Downloading:
                return "downloading";
            case SpellCheckDictionaryState.Missing:
                return "missing";
            case SpellCheckDictionaryState.Unsupported:
                return "unsupported";
            // Any other state is "failed" while spell checking is enabled and "disabled"
            // otherwise.
            default:
                return enabled ? "failed" : "disabled";
        }
    }

    /// <summary>
    /// A bounded, thread-safe cache of check results: entries go into the current generation,
    /// which becomes the previous one once it has grown past the capacity, so reads stay
    /// lock-free.
    /// </summary>
    private sealed class BoundedCheckCache
    {
        private readonly Func<int> _capacity;
        private readonly object _sync = new();
        /// <summary>
        /// Writes land in _current; _previous is the retired generation, read and promoted from but
        /// dropped at the next swap.
        /// </summary>
        private ConcurrentDictionary<string, bool> _current = new(StringComparer.Ordinal);
        private ConcurrentDictionary<string, bool> _previous = new(StringComparer.Ordinal);

        public BoundedCheckCache(Func<int> capacity)
        {
            _capacity = capacity;
        }

        public bool TryGet(string key, out bool value)
        {
            // _current is read once, so a lookup and a promotion use the same generation even if a
            // swap happens meanwhile.
            var current = _current;
            if (current.TryGetValue(key, out value))
                return true;

            // A hit in the retired generation is copied forward, so answers still in use survive
            // the next swap.
            if (_previous.TryGetValue(key, out value))
            {
                current[key] = value;
                return true;
            }

            return false;
        }

        public void Set(string key, bool value)
        {
            var current = _current;
            current[key] = value;
            // With capacity 1000, the 1001st entry triggers a swap: _previous holds those 1001
            // entries, _current starts empty and the older generation is discarded, keeping the
            // total near twice the capacity.
            if (current.Count > _capacity())
            {
                lock (_sync)
                {
                    // Rechecked under the lock so only one thread retires a given generation;
                    // others that saw the same count find _current already replaced and do
                    // nothing.
                    if (ReferenceEquals(current, _current) && current.Count > _capacity())
                    {
                        _previous = current;
                        _current = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
                    }
                }
            }
        }

        public void Clear()
        {
            lock (_sync)
            {
                // Both generations are replaced under the lock; a Set holding the old dictionary
                // then fails its reference check and cannot make it _previous again.
                _previous = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
                _current = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
            }
        }
    }
}
