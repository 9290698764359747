using System;

namespace Ixrovik.SpellCheck
{
	/// <summary>
	/// Configuration for the spell-check core. Hosts construct it directly or map their
	/// own configuration into this shape.
	/// </summary>
	public sealed class SpellCheckOptions
	{
		/// <summary>
		/// Default dictionary host. The {ref} token selects a commit/ref in the
		/// LibreOffice dictionaries repository.
		/// </summary>
		public const string DefaultDictionaryBaseUrl = "https://raw.githubusercontent.com/LibreOffice/dictionaries/{ref}/";
		/// <summary>
		/// Default pinned upstream LibreOffice dictionaries commit, so installs stay reproducible.
		/// </summary>
		public const string DefaultSourceRef = "32b006a2c22a4ac7e8ed3f03346f7b3d85a970a4";
		/// <summary>
		/// Ref used when SourceRef is blank.
		/// </summary>
		public const string UpstreamDefaultBranchRef = "HEAD";

		/// <summary>
		/// Master switch.
		/// </summary>
		public bool Enabled { get; set; } = true;

		/// <summary>
		/// Root folder of the dictionary installations:
		/// &lt;folder&gt;/&lt;id&gt;/versions/&lt;installId&gt;. Empty/null means no
		/// folder is configured.
		/// </summary>
		public string DictionaryFolder { get; set; }

		/// <summary>
		/// Download URL template for dictionary files. "{ref}" is substituted with the
		/// resolved source ref.
		/// </summary>
		public string DictionaryBaseUrl { get; set; } =
			DefaultDictionaryBaseUrl;

		/// <summary>
		/// Upstream source ref substituted into DictionaryBaseUrl's "{ref}" token.
		/// </summary>
		public string SourceRef { get; set; } = DefaultSourceRef;

		/// <summary>
		/// Returns DictionaryBaseUrl with "{ref}" replaced and a trailing "/", or null
		/// when no base URL is configured.
		/// </summary>
		public string ResolveBaseUrl()
		{
			// Blank means downloads have no source.
			if (string.IsNullOrWhiteSpace(DictionaryBaseUrl))
			{
				return null;
			}
			// Every "{ref}" occurrence is replaced; a template without the token is used as is.
			var url = DictionaryBaseUrl.Trim().Replace("{ref}", ResolveSourceRef());
			// The trailing slash lets file names be appended directly.
			return url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
		}

		/// <summary>
		/// The trimmed SourceRef, or UpstreamDefaultBranchRef when it is blank.
		/// </summary>
		public string ResolveSourceRef()
		{
			// A blank ref falls back to the upstream default branch instead of the pinned commit,
			// so installs are no longer reproducible.
			return string.IsNullOrWhiteSpace(SourceRef) ? UpstreamDefaultBranchRef : SourceRef.Trim();
		}

		/// <summary>
		/// HTTP download timeout.
		/// </summary>
		public TimeSpan DownloadTimeout { get; set; } = TimeSpan.FromSeconds(60);

		/// <summary>
		/// Wait after a failed download attempt before retrying.
		/// </summary>
		public TimeSpan FailureBackoff { get; set; } = TimeSpan.FromMinutes(10);

		/// <summary>
		/// How long one dictionary's custom-word set stays cached before being re-read.
		/// </summary>
		public TimeSpan CustomWordsCacheTtl { get; set; } = TimeSpan.FromSeconds(60);

		/// <summary>Maximum input text length checked per text; longer input is truncated.</summary>
		public int MaxTextLength { get; set; } = 200_000;
		/// <summary>
		/// Maximum combined text length accepted by a single batch request.
		/// </summary>
		public int MaxTotalTextLength { get; set; } = 500_000;
		/// <summary>Maximum number of texts accepted by a single batch request.</summary>
		public int MaxTextsPerRequest { get; set; } = 50;
		/// <summary>Caps the misspelling list per text.</summary>
		public int MaxMisspellingsPerText { get; set; } = 1_000;
		/// <summary>Maximum suggestions returned per suggestion query.</summary>
		public int MaxSuggestions { get; set; } = 8;
		/// <summary>Capacity of the per-dictionary result cache.</summary>
		public int CheckCacheCapacity { get; set; } = 50_000;
		/// <summary>
		/// How many older published installations (in addition to the currently-published
		/// one, which is never pruned) to keep in each dictionary's versions folder after
		/// a successful publish. 0 prunes every superseded version on the next publish.
		/// </summary>
		public int KeepPreviousVersions { get; set; } = 1;
	}
}
