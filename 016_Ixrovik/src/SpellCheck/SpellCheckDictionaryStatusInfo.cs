/*
 * Mutable status record for one spell-check dictionary: its identity and language, installation
 * state and source details, download time, last error and next retry time. Id and Language start
 * empty rather than null.
 */
namespace Ixrovik.SpellCheck;

public sealed class SpellCheckDictionaryStatusInfo
{
    public string Id { get; set; } = string.Empty;
    public string Language { get; set; } = string.Empty;
    public string Region { get; set; }
    public bool IsDefaultForLanguage { get; set; }
    public SpellCheckDictionaryState State { get; set; }
    public string InstallId { get; set; }
    public string SourceRef { get; set; }
    public string LicenseFile { get; set; }
    public DateTime? DownloadedUtc { get; set; }
    public string LastError { get; set; }
    public DateTime? NextRetryUtc { get; set; }
}
