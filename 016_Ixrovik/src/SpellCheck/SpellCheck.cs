/*
 * Defines the plain data shapes the spell-check feature passes in and out: batch text checks with
 * per-text misspelled ranges, single-word suggestion lookups, word requests and their mutation
 * results, custom-word listings, dictionary status, and dictionary download requests. Request
 * types start with null fields, so code reading them must expect a missing value to arrive as
 * null. Most response strings and arrays start empty rather than null, but DictionaryId and a few
 * optional fields start null. A bad request can be reported through the message-only exception
 * type at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using WeCantSpell.Hunspell;

namespace Ixrovik.SpellCheck
{
        [PreserveNames]
        public sealed class SpellCheckRequest
        {
                        /// <summary>
                        /// Both Language and Texts stay null when a client omits them; no default
                        /// language or empty list is supplied here.
                        /// </summary>
                        public string Language { get; set; } = null;
                        public SpellCheckTextItem[] Texts { get; set; } = null;
        }

        [PreserveNames]
        public sealed class SpellCheckTextItem
        {
                        public string Key { get; set; } = null;
                        public string Text { get; set; } = null;
        }

        [PreserveNames]
        public sealed class SpellCheckResponse
        {
                        public string Language { get; set; } = string.Empty;
                        public string DictionaryId { get; set; } = null;
                        public string Revision { get; set; } = string.Empty;
                        /// <summary>
                        /// Stays "unsupported" unless the producer overwrites it, so returning a
                        /// freshly constructed response reports that status with an empty result
                        /// list.
                        /// </summary>
                        public string Status { get; set; } = "unsupported";
                        /// <summary>
                        /// Array.Empty returns one shared zero-length array, so callers can
                        /// enumerate Results without a null check and no new array is allocated per
                        /// response.
                        /// </summary>
                        public SpellCheckTextResult[] Results { get; set; } = Array.Empty<SpellCheckTextResult>();
        }

        [PreserveNames]
        public sealed class SpellCheckTextResult
        {
                        public string Key { get; set; } = string.Empty;
                        public SpellCheckRange[] Misspellings { get; set; } = Array.Empty<SpellCheckRange>();
                        /// <summary>
                        /// With these defaults a result reads as not truncated with a checked
                        /// length of zero until the producer fills it in.
                        /// </summary>
                        public bool Truncated { get; set; } = false;
                        public int CheckedLength { get; set; } = 0;
        }

        [PreserveNames]
        public sealed class SpellCheckRange
        {
                        /// <summary>
                        /// Start and End are plain integers with no range or ordering check here,
                        /// and nothing in this type ties them to Word's length.
                        /// </summary>
                        public int Start { get; set; } = 0;
                        public int End { get; set; } = 0;
                        public string Word { get; set; } = string.Empty;
        }

        [PreserveNames]
        public sealed class SpellSuggestRequest
        {
                        public string Language { get; set; } = null;
                        public string Word { get; set; } = null;
        }

        [PreserveNames]
        public sealed class SpellSuggestResponse
        {
                        public string Word { get; set; } = string.Empty;
                        /// <summary>
                        /// An unfilled response reads as not correct and has no suggestions, the
                        /// same as an unknown word with none found.
                        /// </summary>
                        public bool IsCorrect { get; set; } = false;
                        public string[] Suggestions { get; set; } = Array.Empty<string>();
                        public string DictionaryId { get; set; } = null;
                        public string Revision { get; set; } = string.Empty;
                        public string Status { get; set; } = "unsupported";
        }

        [PreserveNames]
        public sealed class SpellCheckWordRequest
        {
                        public string Language { get; set; } = null;
                        public string Word { get; set; } = null;
        }

        [PreserveNames]
        public sealed class SpellCheckWordMutationResponse
        {
                        public bool Success { get; set; } = false;
                        public string DictionaryId { get; set; } = null;
                        public string Word { get; set; } = null;
                        public string Message { get; set; } = null;
                        public string Revision { get; set; } = string.Empty;
        }

        [PreserveNames]
        public sealed class SpellCheckWordsResponse
        {
                        public string DictionaryId { get; set; } = null;
                        public string Language { get; set; } = string.Empty;
                        public string Revision { get; set; } = string.Empty;
                        public SpellCheckWordDto[] Words { get; set; } = Array.Empty<SpellCheckWordDto>();
        }

        [PreserveNames]
        public sealed class SpellCheckWordDto
        {
                        public string Word { get; set; } = string.Empty;
                        /// <summary>
                        /// Created has no initializer, so an unset value is default(DateTime),
                        /// which equals DateTime.MinValue, not the current time.
                        /// </summary>
                        public DateTime Created { get; set; }
                        public string CreatedBy { get; set; } = string.Empty;
        }

        [PreserveNames]
        public sealed class SpellCheckStatusResponse
        {
                        public bool Enabled { get; set; } = false;
                        public SpellCheckDictionaryStatusDto[] Dictionaries { get; set; } = Array.Empty<SpellCheckDictionaryStatusDto>();
                        /// <summary>
                        /// These three stay null unless the producer copies the configured folder,
                        /// base URL and source ref into the response.
                        /// </summary>
                        public string DictionaryFolder { get; set; } = null;
                        public string DictionaryBaseUrl { get; set; } = null;
                        public string SourceRef { get; set; } = null;
        }

        [PreserveNames]
        public sealed class SpellCheckDictionaryStatusDto
        {
                        public string Id { get; set; } = string.Empty;
                        public string Language { get; set; } = string.Empty;
                        public string Region { get; set; } = null;
                        public bool IsDefaultForLanguage { get; set; } = false;
                        /// <summary>
                        /// Entries start as "missing", so a dictionary reported without further
                        /// updates shows as not installed.
                        /// </summary>
                        public string Status { get; set; } = "missing";
                        public string InstallId { get; set; } = null;
                        public string Revision { get; set; } = string.Empty;
                        public string SourceRef { get; set; } = null;
                        public string LicenseFile { get; set; } = null;
                        /// <summary>
                        /// Null here and in NextRetryUtc means no time was recorded, unlike Created
                        /// on SpellCheckWordDto, which cannot be null.
                        /// </summary>
                        public DateTime? DownloadedUtc { get; set; } = null;
                        public string LastError { get; set; } = null;
                        public DateTime? NextRetryUtc { get; set; } = null;
                        public int CustomWordCount { get; set; } = 0;
        }

        [PreserveNames]
        public sealed class SpellCheckDownloadRequest
        {
                        public string DictionaryId { get; set; } = null;
                        /// <summary>
                        /// Force defaults to false, so a request that omits it does not ask for a
                        /// forced download.
                        /// </summary>
                        public bool Force { get; set; } = false;
        }

        /// <summary>
        /// Carries only a message; there is no constructor that takes an inner exception.
        /// </summary>
        public sealed class SpellCheckRequestException : Exception
        {
                        public SpellCheckRequestException(string message) : base(message)
                        {
                        }
        }
}
