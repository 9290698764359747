/*
 * Builds the root-settings page's answer and applies its saves against a fixed table of settings,
 * the Members list, in which each entry links a page name to a RootSettings property, a label, a
 * kind and the delegates that read a value, test a patch and write a patch. Read merges the
 * defaults with the stored overrides and reports each entry's shown value, default, customized and
 * unavailable flags and numeric range. Save first checks the names it resets, then parses and
 * validates each value it sets, all into one RootSettingsPatch. It hands that patch to the store
 * only after every entry passed, so any refusal throws before the store is touched.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Settings;

/// <summary>
/// Reads and saves the root-settings page's answer: the values shown, which of them were customized, and the small constraints the page needs to
/// put the value into the right control. Every value is checked before anything is written, so a refused save changes nothing.
/// </summary>
public sealed class RootSettingsAdministration
{
    /// <summary>The most characters an environment label may have.</summary>
    public const int MaxEnvironmentLabelLength = 40;
    /// <summary>
    /// Accepts '#' followed by exactly 3 or 6 hex digits in either case: "#c24" and "#C2410C"
    /// match, while "c2410c" and "#c2410c80" do not.
    /// </summary>
    private static readonly Regex HexColor = new("^#(?:[0-9a-fA-F]{3}|[0-9a-fA-F]{6})$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Supplies the stored overrides, the one Update call that saves, and UnsupportedMembers, which
    /// names RootSettings properties rather than page names.
    /// </summary>
    private readonly IRootSettingsStore _store;
    private readonly SettingsDefaultsProvider _defaults;
    private readonly IAgentProfileStore _profiles;
    /// <summary>
    /// Used only by Shown, for the member whose Property is "ValidationFixProfileId", when the
    /// settings hold no id for it.
    /// </summary>
    private readonly System.Guid _defaultValidationFixProfileId;

    /// <param name="defaultValidationFixProfileId">
    /// The id the page shows for "Validation fix profile" when the settings hold no profile for it.
    /// </param>
    public RootSettingsAdministration(IRootSettingsStore store, SettingsDefaultsProvider defaults, IAgentProfileStore profiles,
        System.Guid defaultValidationFixProfileId)
    {
        _store = store ?? throw new System.ArgumentNullException(nameof(store));
        _defaults = defaults ?? throw new System.ArgumentNullException(nameof(defaults));
        // The profile store is not null-checked; ProfileOptions treats a null store as an empty
        // list, so every non-blank profile value is then refused.
        _profiles = profiles;
        _defaultValidationFixProfileId = defaultValidationFixProfileId;
    }

    /// <summary>What the page shows: each setting's effective value, the default it falls back to, and which of them a saved value changes.</summary>
    public RootSettingsAnswer Read()
    {
        var defaults = _defaults.GetRootDefaults();
        var overrides = _store.GetOverrides();
        // Settings and the Customized flags come from different sources: shown values use the
        // merged result, while the flag tests only whether the overrides patch specifies the
        // member.
        var settings = RootSettingsMerge.Apply(defaults, overrides);
        // Matched by Ordinal comparison against member.Property, e.g. "EnvironmentLabel", while
        // the answer lists the page name, e.g. "environmentLabel".
        var unavailable = new HashSet<string>(_store.UnsupportedMembers ?? System.Array.Empty<string>(), System.StringComparer.Ordinal);

        // Profile options are the filtered, key-sorted list from ProfileOptions, with each id
        // written in "D" form to match the format Shown uses for the selected ids.
        var answer = new RootSettingsAnswer { AgentProfiles = ProfileOptions().Select(profile => new RootSettingsProfileOptionDto { Id = profile.Id.Value.ToString("D"), Name = profile.Key }).ToList() };
        // Walking Members keeps every dictionary and list in the answer in page order and limited
        // to the names the table defines.
        foreach (var member in Members)
        {
            answer.Settings[member.Name] = Shown(member, settings);
            answer.Defaults[member.Name] = Shown(member, defaults);
            if (member.IsSet(overrides))
            {
                answer.Customized.Add(member.Name);
            }
            if (unavailable.Contains(member.Property))
            {
                answer.Unavailable.Add(member.Name);
            }
            // Only Number members get a range entry; text, profile and switch members carry Min
            // and Max of 0, which would be meaningless to the page.
            if (member.Kind == RootSettingKind.Number)
            {
                answer.Ranges[member.Name] = new RootSettingsRangeDto { Min = member.Min, Max = member.Max };
            }
        }
        return answer;
    }

    /// <summary>
    /// Saves the request: each name it resets, each name it changes after checking the value -- then writes the whole patch to the store at once.
    ///
    /// <para>
    /// A blank or null text or profile value is saved the same way as a reset.
    /// </para>
    /// </summary>
    public void Save(RootSettingsSaveRequest request)
    {
        if (request == null)
        {
            throw new System.ArgumentNullException(nameof(request));
        }
        var set = request.Set ?? new Dictionary<string, JToken>();
        // Null names and repeats are dropped, so a reset list holding only nulls counts as empty
        // and can still lead to the "request-empty" refusal.
        var reset = (request.Reset ?? new List<string>()).Where(name => name != null).Distinct(System.StringComparer.Ordinal).ToList();
        if (set.Count == 0 && reset.Count == 0)
        {
            throw Refuse("request-empty", "Nothing to save.");
        }

        var unavailable = new HashSet<string>(_store.UnsupportedMembers ?? System.Array.Empty<string>(), System.StringComparer.Ordinal);
        var patch = new RootSettingsPatch();
        // Resets are handled first so that a name that is both reset and set is refused as a
        // conflict before its value is ever parsed.
        foreach (var name in reset)
        {
            var member = Find(name, unavailable);
            if (set.ContainsKey(name))
            {
                throw Refuse("setting-conflict", $"\"{member.Label}\" is both set and reset.");
            }
            // Writing null makes the patch specify the member with no value, which is the same
            // patch Parse yields for a blank text or profile value.
            member.Write(patch, null);
        }
        foreach (var entry in set)
        {
            var member = Find(entry.Key, unavailable);
            // Parse can throw; because the patch lives only in memory until the Update below, a
            // refusal on the last entry still leaves the store unchanged.
            member.Write(patch, Parse(member, entry.Value));
        }
        _store.Update(patch);
    }

    /// <summary>
    /// Resolves a page name by exact, case-sensitive match; "EnvironmentLabel" is unknown, and an
    /// unknown name is refused before the unavailable check.
    /// </summary>
    private Member Find(string name, HashSet<string> unsupported)
    {
        var member = Members.FirstOrDefault(candidate => string.Equals(candidate.Name, name, System.StringComparison.Ordinal));
        if (member == null)
        {
            throw Refuse("setting-unknown", $"There is no setting \"{name}\" on this page.");
        }
        if (unsupported.Contains(member.Property))
        {
            throw Refuse("setting-unavailable", $"\"{member.Label}\" cannot be changed on this installation.");
        }
        return member;
    }

    private object Parse(Member member, JToken token)
    {
        // Each kind accepts only its own JSON type, with no conversion: a string "true" is refused
        // for a switch and 5.0 is refused for a number.
        switch (member.Kind)
        {
            case RootSettingKind.Switch:
                // A JSON null is refused here as well, so a switch can go back to its default only
                // through the reset list.
                if (token == null || token.Type != JTokenType.Boolean)
                {
                    throw Refuse("value-invalid", $"\"{member.Label}\" is on or off.");
                }
                return token.Value<bool>();
            case RootSettingKind.Number:
                if (token == null || token.Type != JTokenType.Integer)
                {
                    throw Refuse("value-invalid", $"\"{member.Label}\" is a whole number.");
                }
                // The range is checked on the long before narrowing, so the int cast below cannot
                // overflow; e.g. triggerPromptWindowSeconds 3 is refused as "from 5 to 86400".
                var number = token.Value<long>();
                if (number < member.Min || number > member.Max)
                {
                    throw Refuse("value-out-of-range", $"\"{member.Label}\" is a number from {member.Min.ToString(CultureInfo.InvariantCulture)} to {member.Max.ToString(CultureInfo.InvariantCulture)}.");
                }
                return (int)number;
            case RootSettingKind.Profile:
                var identifier = Text(member, token);
                if (identifier.Length == 0)
                {
                    return null;
                }
                // The id must parse as a Guid and also belong to a listed profile; KnownProfiles
                // asks the profile store again on every call.
                if (!System.Guid.TryParse(identifier, out var profileId) || !KnownProfiles().Contains(profileId))
                {
                    throw Refuse("agent-profile-unknown", $"Pick one of the listed agent profiles for \"{member.Label}\".");
                }
                return new SettingsId(profileId);
            default:
                // Any kind not handled above, which is Text, lands here; the validator sees the
                // trimmed text, and that trimmed text is what gets saved.
                var text = Text(member, token);
                if (text.Length == 0)
                {
                    return null;
                }
                member.Validate?.Invoke(text);
                return text;
        }
    }

    /// <summary>
    /// Turns a missing token or a JSON null into the empty string, so blank, null and
    /// whitespace-only values all become resets in Parse; any other JSON type, a number for
    /// instance, is refused.
    /// </summary>
    private static string Text(Member member, JToken token)
    {
        if (token == null || token.Type == JTokenType.Null)
        {
            return string.Empty;
        }
        if (token.Type != JTokenType.String)
        {
            throw Refuse("value-invalid", $"\"{member.Label}\" is text.");
        }
        return (token.Value<string>() ?? string.Empty).Trim();
    }

    private static void ValidateLabel(string label)
    {
        // Applied after trimming, so only inner line breaks are refused; a 41-character label
        // fails the MaxEnvironmentLabelLength check of 40.
        if (label.Length > MaxEnvironmentLabelLength || label.IndexOf('\n') >= 0 || label.IndexOf('\r') >= 0)
        {
            throw Refuse("environment-label-invalid", $"The environment label is one line of at most {MaxEnvironmentLabelLength} characters.");
        }
    }

    private static void ValidateColor(string color)
    {
        if (!HexColor.IsMatch(color))
        {
            throw Refuse("environment-color-invalid", "The environment color is a hex color such as #c2410c.");
        }
    }

    /// <summary>
    /// Non-profile values are returned as they are, and text members already map null to the empty
    /// string. Profile ids become "D" strings, or "" when absent.
    /// </summary>
    private object Shown(Member member, RootSettings settings)
    {
        var value = member.Value(settings);
        if (member.Kind != RootSettingKind.Profile)
        {
            return value;
        }
        var id = (value as SettingsId?)?.Value;
        // Only the validation fix profile has a fallback id; this applies to both the Settings and
        // the Defaults entries, and a fallback of Guid.Empty still shows as "".
        if (member.Property == "ValidationFixProfileId" && !id.HasValue)
        {
            id = _defaultValidationFixProfileId;
        }
        return id.HasValue && id.Value != System.Guid.Empty ? id.Value.ToString("D") : string.Empty;
    }

    /// <summary>
    /// Skips null profiles and profiles with empty ids, then orders the rest by Key, ignoring case.
    /// </summary>
    private IEnumerable<AgentProfileConfig> ProfileOptions()
        => (_profiles?.GetAll() ?? new List<AgentProfileConfig>()).Where(profile => profile != null && !profile.Id.IsEmpty).OrderBy(profile => profile.Key, System.StringComparer.OrdinalIgnoreCase);

    private HashSet<System.Guid> KnownProfiles() => new(ProfileOptions().Select(profile => profile.Id.Value));

    /// <summary>
    /// Only builds the exception; every caller throws it so that control flow stays visible where
    /// the refusal happens.
    /// </summary>
    private static RootSettingsRefusedException Refuse(string code, string message) => new(code, message);

    /// <summary>
    /// Gives page order, page names, ranges and validators in one place. It must stay above
    /// SettingNames, because static initializers run in the order they are written.
    /// </summary>
    private static readonly IReadOnlyList<Member> Members = new[]
    {
        Member.Text("environmentLabel", nameof(RootSettings.EnvironmentLabel), "Environment label", settings => settings.EnvironmentLabel, patch => patch.EnvironmentLabel.IsSpecified, (patch, value) => patch.EnvironmentLabel = PatchValue<string>.Of(value), ValidateLabel),
        Member.Text("environmentColor", nameof(RootSettings.EnvironmentColor), "Environment color", settings => settings.EnvironmentColor, patch => patch.EnvironmentColor.IsSpecified, (patch, value) => patch.EnvironmentColor = PatchValue<string>.Of(value), ValidateColor),
        Member.Profile("defaultAgentProfileId", nameof(RootSettings.DefaultAgentProfileId), "Default agent profile", settings => settings.DefaultAgentProfileId, patch => patch.DefaultAgentProfileId.IsSpecified, (patch, value) => patch.DefaultAgentProfileId = PatchValue<SettingsId?>.Of(value)),
        Member.Profile("validationFixProfileId", nameof(RootSettings.ValidationFixProfileId), "Validation fix profile", settings => settings.ValidationFixProfileId, patch => patch.ValidationFixProfileId.IsSpecified, (patch, value) => patch.ValidationFixProfileId = PatchValue<SettingsId?>.Of(value)),
        Member.Int("maxRunningAgents", nameof(RootSettings.MaxRunningAgents), "Max running agents", 0, 1000, settings => settings.MaxRunningAgents, patch => patch.MaxRunningAgents.IsSpecified, (patch, value) => patch.MaxRunningAgents = PatchValue<int?>.Of(value)),
        Member.Int("maxConcurrentAgentOperations", nameof(RootSettings.MaxConcurrentAgentOperations), "Max concurrent agent operations", 0, 1000, settings => settings.MaxConcurrentAgentOperations, patch => patch.MaxConcurrentAgentOperations.IsSpecified, (patch, value) => patch.MaxConcurrentAgentOperations = PatchValue<int?>.Of(value)),
        Member.Int("triggerPromptLimit", nameof(RootSettings.TriggerPromptLimit), "Trigger prompts per window", 0, 1000, settings => settings.TriggerPromptLimit, patch => patch.TriggerPromptLimit.IsSpecified, (patch, value) => patch.TriggerPromptLimit = PatchValue<int?>.Of(value)),
        Member.Int("triggerPromptWindowSeconds", nameof(RootSettings.TriggerPromptWindowSeconds), "Trigger prompt window (seconds)", 5, 86400, settings => settings.TriggerPromptWindowSeconds, patch => patch.TriggerPromptWindowSeconds.IsSpecified, (patch, value) => patch.TriggerPromptWindowSeconds = PatchValue<int?>.Of(value)),
        Member.Bool("showMinimap", nameof(RootSettings.ShowMinimap), "Show minimap", settings => settings.ShowMinimap, patch => patch.ShowMinimap.IsSpecified, (patch, value) => patch.ShowMinimap = PatchValue<bool?>.Of(value)),
        Member.Bool("isolateSessions", nameof(RootSettings.IsolateSessions), "Isolate sessions", settings => settings.IsolateSessions, patch => patch.IsolateSessions.IsSpecified, (patch, value) => patch.IsolateSessions = PatchValue<bool?>.Of(value)),
        Member.Int("maxImportExportSizeKB", nameof(RootSettings.MaxImportExportSizeKB), "Max import and export size (KB)", 1, 51200, settings => settings.MaxImportExportSizeKB, patch => patch.MaxImportExportSizeKB.IsSpecified, (patch, value) => patch.MaxImportExportSizeKB = PatchValue<int?>.Of(value)),
        Member.Bool("enableWebSocketTransport", nameof(RootSettings.EnableWebSocketTransport), "Enable WebSocket transport", settings => settings.EnableWebSocketTransport, patch => patch.EnableWebSocketTransport.IsSpecified, (patch, value) => patch.EnableWebSocketTransport = PatchValue<bool?>.Of(value)),
        Member.Bool("enableSseFallbackTransport", nameof(RootSettings.EnableSseFallbackTransport), "Enable SSE fallback transport", settings => settings.EnableSseFallbackTransport, patch => patch.EnableSseFallbackTransport.IsSpecified, (patch, value) => patch.EnableSseFallbackTransport = PatchValue<bool?>.Of(value)),
        Member.Bool("enableAgentTaskboardLogging", nameof(RootSettings.EnableAgentTaskboardLogging), "Enable agent and taskboard logging", settings => settings.EnableAgentTaskboardLogging, patch => patch.EnableAgentTaskboardLogging.IsSpecified, (patch, value) => patch.EnableAgentTaskboardLogging = PatchValue<bool?>.Of(value)),
        Member.Int("agentTaskboardLogRetentionDays", nameof(RootSettings.AgentTaskboardLogRetentionDays), "Log retention days", 0, 3650, settings => settings.AgentTaskboardLogRetentionDays, patch => patch.AgentTaskboardLogRetentionDays.IsSpecified, (patch, value) => patch.AgentTaskboardLogRetentionDays = PatchValue<int?>.Of(value)),
    };

    /// <summary>Every setting on the page, in page order.</summary>
    public static IReadOnlyList<string> SettingNames { get; } = Members.Select(member => member.Name).ToList();

    /// <summary>
    /// One row of the settings table; the factories wrap the typed delegates so that Read, Save and
    /// Parse can treat every member through object.
    /// </summary>
    private sealed class Member
    {
        private Member(string name, string property, string label, RootSettingKind kind, System.Func<RootSettings, object> value,
            System.Func<RootSettingsPatch, bool> isSet, System.Action<RootSettingsPatch, object> write, int min, int max,
            System.Action<string> validate)
        {
            Name = name;
            Property = property;
            Label = label;
            Kind = kind;
            Value = value;
            IsSet = isSet;
            Write = write;
            Min = min;
            Max = max;
            Validate = validate;
        }

        public string Name { get; }
        public string Property { get; }
        public string Label { get; }
        public RootSettingKind Kind { get; }
        /// <summary>
        /// Returns the value boxed; for profiles a missing id becomes a null object, which is what
        /// Shown tests for.
        /// </summary>
        public System.Func<RootSettings, object> Value { get; }
        public System.Func<RootSettingsPatch, bool> IsSet { get; }
        /// <summary>
        /// Receives either null, for a reset, or the object Parse returned; the factory's cast must
        /// agree with it, e.g. the boxed int from Parse unboxes to int?.
        /// </summary>
        public System.Action<RootSettingsPatch, object> Write { get; }
        public int Min { get; }
        public int Max { get; }
        public System.Action<string> Validate { get; }

        public static Member Text(string name, string property, string label, System.Func<RootSettings, string> value, System.Func<RootSettingsPatch, bool> isSet, System.Action<RootSettingsPatch, string> write, System.Action<string> validate)
            => new(name, property, label, RootSettingKind.Text, settings => value(settings) ?? string.Empty, isSet, (patch, raw) => write(patch, (string)raw), 0, 0, validate);

        public static Member Profile(string name, string property, string label, System.Func<RootSettings, SettingsId?> value, System.Func<RootSettingsPatch, bool> isSet, System.Action<RootSettingsPatch, SettingsId?> write)
            => new(name, property, label, RootSettingKind.Profile, settings => value(settings), isSet, (patch, raw) => write(patch, (SettingsId?)raw), 0, 0, null);

        public static Member Int(string name, string property, string label, int min, int max, System.Func<RootSettings, int> value, System.Func<RootSettingsPatch, bool> isSet, System.Action<RootSettingsPatch, int?> write)
            => new(name, property, label, RootSettingKind.Number, settings => value(settings), isSet, (patch, raw) => write(patch, (int?)raw), min, max, null);

        public static Member Bool(string name, string property, string label, System.Func<RootSettings, bool> value, System.Func<RootSettingsPatch, bool> isSet, System.Action<RootSettingsPatch, bool?> write)
            => new(name, property, label, RootSettingKind.Switch, settings => value(settings), isSet, (patch, raw) => write(patch, (bool?)raw), 0, 0, null);
    }

    /// <summary>
    /// Decides which branch of Parse applies and whether Shown formats the value as a profile id.
    /// </summary>
    private enum RootSettingKind
    {
        Text,
        Profile,
        Number,
        Switch,
    }
}

/// <summary>Why a root-settings save was refused: a stable machine code and the sentence the page shows.</summary>
public sealed class RootSettingsRefusedException : System.InvalidOperationException
{
    /// <summary>
    /// Code is the machine code passed to Refuse, such as "value-out-of-range"; the message is the
    /// sentence the page shows.
    /// </summary>
    public RootSettingsRefusedException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}
