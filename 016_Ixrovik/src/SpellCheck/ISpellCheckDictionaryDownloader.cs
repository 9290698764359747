using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.SpellCheck;

/// <summary>
/// Downloads, verifies and stages a bundled dictionary.
/// </summary>
public interface ISpellCheckDictionaryDownloader
{
	/// <summary>
	/// Writes into stagingDirectory and accepts a token so a long download can be cancelled.
	/// </summary>
	Task<SpellCheckDictionaryDownloadResult> DownloadAsync(
		SpellCheckDictionaryDescriptor descriptor,
		string baseUrl,
		string sourceRef,
		string installId,
		string stagingDirectory,
		CancellationToken cancellationToken);
}
