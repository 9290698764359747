/*
 * Models startup readiness as a closed set of four nested states; the private constructor allows
 * no subclass outside this type, so callers can branch on the concrete type or on Kind. The
 * convenience flags derive from the type: only Ready reports IsReady and SetupComplete.
 * SettingsExist is true for Ready, or for SetupRequired built with settingsContainerExists set.
 * Only the two store-failure states override DiagnosticCode and Remediation; the others return
 * null.
 */
namespace Ixrovik.Setup;

/// <summary>
/// Startup runtime gate classification. Core intentionally exposes a small immutable value object;
/// the reason is carried as a diagnostic code and remediation text.
/// </summary>
public abstract class SetupState
{
    private SetupState() { }

    public bool IsReady => this is Ready;
    public bool IsSetupInProgress => this is SetupRequired;
    public bool SettingsExist => this is Ready || (this is SetupRequired required && required.SettingsContainerExists);
    public bool SetupComplete => IsReady;

    public abstract string Kind { get; }
    public virtual string? DiagnosticCode => null;
    public virtual string? Remediation => null;

    public sealed class Ready : SetupState
    {
        public static readonly Ready Instance = new Ready();
        public override string Kind => "ready";
    }

    public sealed class SetupRequired : SetupState
    {
        public SetupRequired(bool settingsContainerExists) => SettingsContainerExists = settingsContainerExists;
        public bool SettingsContainerExists { get; }
        public override string Kind => "setupRequired";
    }

    public sealed class StoreNotConfigured : SetupState
    {
        public const string Code = "settings-store-not-configured";
        /// <summary>
        /// A null remediation becomes empty text, so Remediation is non-null for this state.
        /// </summary>
        public StoreNotConfigured(string remediation) => RemediationText = remediation ?? string.Empty;
        public string RemediationText { get; }
        public override string Kind => "storeNotConfigured";
        public override string DiagnosticCode => Code;
        public override string Remediation => RemediationText;
    }

    public sealed class StoreUnavailable : SetupState
    {
        public const string Code = "settings-store-unavailable";
        public const string MasterDatabaseCode = "master-database-unavailable";

        public StoreUnavailable(string diagnosticCode, string remediation)
        {
            // A null or blank code falls back to "settings-store-unavailable", so DiagnosticCode
            // is never blank here; MasterDatabaseCode is one alternative a caller can pass.
            DiagnosticCodeText = string.IsNullOrWhiteSpace(diagnosticCode) ? Code : diagnosticCode;
            RemediationText = remediation ?? string.Empty;
        }

        public string DiagnosticCodeText { get; }
        public string RemediationText { get; }
        public override string Kind => "storeUnavailable";
        public override string DiagnosticCode => DiagnosticCodeText;
        public override string Remediation => RemediationText;
    }
}
