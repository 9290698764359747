using System;
using System.IO;
using Ixrovik.Hosting;
using Ixrovik.Utils;

namespace Ixrovik.SpellCheck
{
	/// <summary>
	/// Host-scoped spell-check settings. Each value is read from the environment variables
	/// IXROVIK_SPELLCHECK_ENABLED, _DICTIONARY_BASE_URL, _DICTIONARY_REF and _DICTIONARY_FOLDER,
	/// falling back to the host settings Ixrovik.SpellCheck.Enabled, *.DictionaryBaseUrl,
	/// *.DictionaryRef and *.DictionaryFolder when the variable is empty.
	/// A base URL of "none" disables downloading.
	/// </summary>
	public sealed class HostSpellCheckOptionsProvider : ISpellCheckOptionsProvider
	{
		public const string EnabledSetting = "Ixrovik.SpellCheck.Enabled";
		public const string BaseUrlSetting = "Ixrovik.SpellCheck.DictionaryBaseUrl";
		public const string SourceRefSetting = "Ixrovik.SpellCheck.DictionaryRef";
		public const string FolderSetting = "Ixrovik.SpellCheck.DictionaryFolder";

		public const string EnabledEnvironmentVariable = "IXROVIK_SPELLCHECK_ENABLED";
		public const string BaseUrlEnvironmentVariable = "IXROVIK_SPELLCHECK_DICTIONARY_BASE_URL";
		public const string SourceRefEnvironmentVariable = "IXROVIK_SPELLCHECK_DICTIONARY_REF";
		public const string FolderEnvironmentVariable = "IXROVIK_SPELLCHECK_DICTIONARY_FOLDER";

		public const string NoDownloads = "none";

		/// <summary>
		/// Built once per instance on first Get; later changes to environment variables or host
		/// settings are not seen until a new provider is created.
		/// </summary>
		private readonly Lazy<SpellCheckOptions> _options = new Lazy<SpellCheckOptions>(Build);

		public SpellCheckOptions Get()
		{
			return _options.Value;
		}

		private static SpellCheckOptions Build()
		{
			var options = new SpellCheckOptions();

			var enabled = Read(EnabledSetting, EnabledEnvironmentVariable);
			if (enabled != null)
			{
				// Any value other than "false" (any case) or "0" enables, so "no" or "off" still
				// turns spell checking on. Without a value the SpellCheckOptions default stands.
				options.Enabled = !string.Equals(enabled, "false", StringComparison.OrdinalIgnoreCase) && enabled != "0";
			}

			var baseUrl = Read(BaseUrlSetting, BaseUrlEnvironmentVariable);
			if (baseUrl != null)
			{
				// "none" switches downloading off entirely.
				options.DictionaryBaseUrl = string.Equals(baseUrl, NoDownloads, StringComparison.OrdinalIgnoreCase) ? null : baseUrl;
			}

			var sourceRef = Read(SourceRefSetting, SourceRefEnvironmentVariable);
			if (sourceRef != null)
			{
				options.SourceRef = sourceRef;
			}

			var folder = Read(FolderSetting, FolderEnvironmentVariable);
			// Only a configured folder gets %VAR% expansion, so "%TEMP%\dict" resolves per
			// machine; the default lives under the data path in ixrovik\spellcheck.
			options.DictionaryFolder = folder != null
				? Environment.ExpandEnvironmentVariables(folder)
				: FileUtils.MapDataPath(Path.Combine("ixrovik", "spellcheck"));

			return options;
		}

		private static string Read(string settingName, string environmentVariable)
		{
			var fromEnvironment = Environment.GetEnvironmentVariable(environmentVariable);
			// An environment variable that is empty or whitespace counts as unset and defers to
			// the host setting.
			if (string.IsNullOrWhiteSpace(fromEnvironment))
			{
				fromEnvironment = HostSettings.GetSetting(settingName, string.Empty);
			}

			// Returns null for nothing set, so callers keep their defaults; values come back
			// trimmed.
			return string.IsNullOrWhiteSpace(fromEnvironment) ? null : fromEnvironment.Trim();
		}
	}
}
