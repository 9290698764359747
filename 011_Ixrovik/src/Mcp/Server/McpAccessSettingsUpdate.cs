/*
 * Turns the MCP access page's submitted form, read by Newtonsoft.Json, into a partial settings
 * patch. ToPatch first calls Check. Check collects every validation problem into one message and
 * may rewrite PublicBaseUrl to its bare origin. Only then does ToPatch copy each supplied property
 * into an McpAccessConfigPatch, trimming strings and cleaning lists through Lines and Ids. A
 * property left null leaves its patch field unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Mcp.OAuth;
using Ixrovik.Settings;

namespace Ixrovik.Mcp.Server;

/// <summary>
/// The form body the MCP access page submits.
/// Every property is nullable: a key that is absent produces no patch entry at all.
/// </summary>
public sealed class McpAccessSettingsUpdate
{
    [JsonProperty("enabled")] public bool? Enabled { get; set; }
    [JsonProperty("publicBaseUrl")] public string? PublicBaseUrl { get; set; }
    [JsonProperty("instructions")] public string? Instructions { get; set; }

    [JsonProperty("allowedOrigins")] public List<string>? AllowedOrigins { get; set; }
    [JsonProperty("allowedRoles")] public List<string>? AllowedRoles { get; set; }
    [JsonProperty("excludePreviewAndDemoUsers")] public bool? ExcludePreviewAndDemoUsers { get; set; }
    [JsonProperty("toolSelectionIds")] public List<Guid>? ToolSelectionIds { get; set; }
    [JsonProperty("readOnlyToolSelectionIds")] public List<Guid>? ReadOnlyToolSelectionIds { get; set; }
    [JsonProperty("allowedSkillIds")] public List<Guid>? AllowedSkillIds { get; set; }

    [JsonProperty("writeScopeEnabled")] public bool? WriteScopeEnabled { get; set; }
    [JsonProperty("agentsScopeEnabled")] public bool? AgentsScopeEnabled { get; set; }
    [JsonProperty("readChecked")] public bool? ReadChecked { get; set; }
    [JsonProperty("writeChecked")] public bool? WriteChecked { get; set; }
    [JsonProperty("agentsChecked")] public bool? AgentsChecked { get; set; }
    [JsonProperty("askBeforeWritesDefault")] public bool? AskBeforeWritesDefault { get; set; }
    [JsonProperty("maxAgentCostLimit")] public decimal? MaxAgentCostLimit { get; set; }

    [JsonProperty("requestsPerMinutePerGrant")] public int? RequestsPerMinutePerGrant { get; set; }
    [JsonProperty("statusPollsPerMinutePerGrant")] public int? StatusPollsPerMinutePerGrant { get; set; }
    [JsonProperty("globalAnonymousRequestsPerMinute")] public int? GlobalAnonymousRequestsPerMinute { get; set; }
    [JsonProperty("maxDynamicClients")] public int? MaxDynamicClients { get; set; }

    [JsonProperty("cimdEnabled")] public bool? CimdEnabled { get; set; }
    [JsonProperty("dcrEnabled")] public bool? DcrEnabled { get; set; }
    [JsonProperty("accessTokenLifetimeMinutes")] public int? AccessTokenLifetimeMinutes { get; set; }
    [JsonProperty("refreshTokenLifetimeDays")] public int? RefreshTokenLifetimeDays { get; set; }
    [JsonProperty("signingSecretConnectionStringName")] public string? SigningSecretConnectionStringName { get; set; }

    /// <summary>
    /// Reports a validation failure, or builds the <see cref="McpAccessConfigPatch"/> for
    /// the properties that were supplied.
    /// </summary>
    public McpAccessConfigPatch? ToPatch(out string? error)
    {
        // Check must run before any copying, because it replaces a valid PublicBaseUrl with its
        // normalized origin and the copy below reads that value. On any problem the caller gets a
        // null patch and the joined message.
        error = Check();
        if (error is not null) { return null; }

        var patch = new McpAccessConfigPatch();
        if (Enabled is { } enabled) { patch.Enabled = enabled; }
        // Check skips a whitespace-only URL, so such a value reaches here and becomes an empty
        // string in the patch rather than being left out.
        if (PublicBaseUrl is not null) { patch.PublicBaseUrl = PublicBaseUrl.Trim(); }
        if (Instructions is not null) { patch.Instructions = Instructions; }
        // An empty submitted list still produces a patch entry, an empty list, which differs from
        // omitting the key.
        if (AllowedOrigins is not null) { patch.AllowedOrigins = Lines(AllowedOrigins); }
        if (AllowedRoles is not null) { patch.AllowedRoles = Lines(AllowedRoles); }
        if (ExcludePreviewAndDemoUsers is { } excludePreview) { patch.ExcludePreviewAndDemoUsers = excludePreview; }
        if (ToolSelectionIds is not null) { patch.ToolSelectionIds = Ids(ToolSelectionIds); }
        if (ReadOnlyToolSelectionIds is not null) { patch.ReadOnlyToolSelectionIds = Ids(ReadOnlyToolSelectionIds); }
        if (AllowedSkillIds is not null) { patch.AllowedSkillIds = Ids(AllowedSkillIds); }
        if (WriteScopeEnabled is { } writeScope) { patch.WriteScopeEnabled = writeScope; }
        if (AgentsScopeEnabled is { } agentsScope) { patch.AgentsScopeEnabled = agentsScope; }
        if (ReadChecked is { } readChecked) { patch.ReadChecked = readChecked; }
        if (WriteChecked is { } writeChecked) { patch.WriteChecked = writeChecked; }
        if (AgentsChecked is { } agentsChecked) { patch.AgentsChecked = agentsChecked; }
        if (AskBeforeWritesDefault is { } askBeforeWrites) { patch.AskBeforeWritesDefault = askBeforeWrites; }
        if (MaxAgentCostLimit is { } maxCost) { patch.MaxAgentCostLimit = maxCost; }
        if (RequestsPerMinutePerGrant is { } requestLimit) { patch.RequestsPerMinutePerGrant = requestLimit; }
        if (StatusPollsPerMinutePerGrant is { } pollLimit) { patch.StatusPollsPerMinutePerGrant = pollLimit; }
        if (GlobalAnonymousRequestsPerMinute is { } globalLimit) { patch.GlobalAnonymousRequestsPerMinute = globalLimit; }
        if (MaxDynamicClients is { } maxClients) { patch.MaxDynamicClients = maxClients; }
        if (CimdEnabled is { } cimd) { patch.CimdEnabled = cimd; }
        if (DcrEnabled is { } dcr) { patch.DcrEnabled = dcr; }
        if (AccessTokenLifetimeMinutes is { } accessMinutes) { patch.AccessTokenLifetimeMinutes = accessMinutes; }
        if (RefreshTokenLifetimeDays is { } refreshDays) { patch.RefreshTokenLifetimeDays = refreshDays; }
        // Check has already rejected a supplied but blank name, so the trimmed value here is never
        // empty.
        if (SigningSecretConnectionStringName is not null) { patch.SigningSecretConnectionStringName = SigningSecretConnectionStringName.Trim(); }
        return patch;
    }

    /// <summary>The reasons a submission cannot be applied, null when it can.</summary>
    private string? Check()
    {
        var problems = new List<string>();
        // A null or blank URL skips validation entirely.
        if (!string.IsNullOrWhiteSpace(PublicBaseUrl))
        {
            // https is accepted for any host. http is accepted only when
            // RedirectUriMatcher.IsLoopbackHost accepts the host. A relative or unparsable value
            // fails here too.
            if (!System.Uri.TryCreate(PublicBaseUrl.Trim(), System.UriKind.Absolute, out var uri)
                || (uri.Scheme != System.Uri.UriSchemeHttps
                    && !(uri.Scheme == System.Uri.UriSchemeHttp && RedirectUriMatcher.IsLoopbackHost(uri.Host))))
            {
                problems.Add("publicBaseUrl must be an absolute https URL (http only for a loopback host).");
            }
            else if (uri.AbsolutePath.Trim('/').Length > 0 || !string.IsNullOrEmpty(uri.Query))
            {
                problems.Add("publicBaseUrl is the origin of this host only, without a path (for example https://cm.example.com).");
            }
            else
            {
                // Normalize to the exact origin.
                PublicBaseUrl = uri.GetLeftPart(System.UriPartial.Authority);
            }
        }
        // Length counts UTF-16 code units, so exactly 4096 passes. A null value means no change
        // and is not checked.
        if (Instructions is not null && Instructions.Length > 4096)
        {
            problems.Add("instructions must not be longer than 4096 characters.");
        }
        // Both bounds are inclusive, so 0 and 1000 are accepted and 1000.01 is rejected.
        if (MaxAgentCostLimit is { } cost && (cost < 0 || cost > 1000))
        {
            problems.Add("maxAgentCostLimit must be between 0 and 1000.");
        }
        // Outside treats null as in range, so an omitted limit never fails. With bounds 1 to 6000,
        // the values 1 and 6000 pass, while 0 and 6001 fail.
        if (Outside(RequestsPerMinutePerGrant, 1, 6000))
        {
            problems.Add("requestsPerMinutePerGrant must be between 1 and 6000.");
        }
        if (Outside(StatusPollsPerMinutePerGrant, 1, 600))
        {
            problems.Add("statusPollsPerMinutePerGrant must be between 1 and 600.");
        }
        if (Outside(GlobalAnonymousRequestsPerMinute, 1, 60000))
        {
            problems.Add("globalAnonymousRequestsPerMinute must be between 1 and 60000.");
        }
        // Unlike the rate limits, zero is allowed here.
        if (Outside(MaxDynamicClients, 0, 100000))
        {
            problems.Add("maxDynamicClients must be between 0 and 100000.");
        }
        if (Outside(AccessTokenLifetimeMinutes, 5, 1440))
        {
            problems.Add("accessTokenLifetimeMinutes must be between 5 and 1440.");
        }
        if (Outside(RefreshTokenLifetimeDays, 1, 365))
        {
            problems.Add("refreshTokenLifetimeDays must be between 1 and 365.");
        }
        // Blank entries are skipped here because Lines drops them later. The break means only the
        // first malformed origin adds a message. The test only requires an absolute URI, so a
        // value that has a path still passes.
        foreach (var origin in AllowedOrigins ?? new List<string>())
        {
            if (string.IsNullOrWhiteSpace(origin)) { continue; }
            if (!System.Uri.TryCreate(origin.Trim(), System.UriKind.Absolute, out _))
            {
                problems.Add("allowedOrigins must be absolute origins (for example https://claude.ai).");
                break;
            }
        }
        // A null name means no change. Only a supplied name that is empty or whitespace is
        // rejected.
        if (SigningSecretConnectionStringName is not null && string.IsNullOrWhiteSpace(SigningSecretConnectionStringName))
        {
            problems.Add("signingSecretConnectionStringName is required.");
        }
        // Messages are joined with single spaces in the order the checks ran, giving the caller
        // one sentence list.
        return problems.Count == 0 ? null : string.Join(" ", problems);
    }

    /// <summary>
    /// Returns true only for a present value beyond the inclusive bounds. A null value yields
    /// false.
    /// </summary>
    private static bool Outside(int? value, int min, int max)
        => value is { } v && (v < min || v > max);

    /// <summary>
    /// Blanks are removed, the rest trimmed, and duplicates dropped ignoring case, keeping the
    /// first spelling. For example, ["Admin", " admin ", ""] becomes ["Admin"].
    /// </summary>
    private static List<string> Lines(IEnumerable<string?> values)
        => values.Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Guid.Empty and repeats are dropped while first-seen order is kept, so [a, Empty, a] becomes
    /// [a].
    /// </summary>
    private static List<Guid> Ids(IEnumerable<Guid> values)
        => values.Where(id => id != Guid.Empty).Distinct().ToList();
}
