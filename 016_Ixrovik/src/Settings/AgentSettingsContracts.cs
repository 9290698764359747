/*
 * Shared agent-settings contracts: enums for change actions, authorization kinds, origins and
 * field types, an authorizer, a security-stamp authority, stable error-code strings, and a
 * repository. Each repository write carries an expected state and a mutation id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Settings;

/// <summary>
/// Because this enum carries both a System.Text.Json and a Newtonsoft.Json converter attribute, it
/// goes through the named camel-case converters whichever of the two libraries serializes it.
/// </summary>
[JsonConverter(typeof(AgentSettingsCamelCaseEnumSystemTextJsonConverter<AgentSettingsChangeAction>))]
[Newtonsoft.Json.JsonConverter(typeof(AgentSettingsCamelCaseEnumNewtonsoftJsonConverter))]
public enum AgentSettingsChangeAction
{
    Created,
    Updated,
    Deleted,
    Reset,
}

/// <summary>
/// This enum has no converter attribute, so System.Text.Json writes it as a number by default
/// unless serializer options add a converter.
/// </summary>
public enum AgentSettingsAuthorizationKind
{
    LiveRequest,
    Capability,
}

[JsonConverter(typeof(AgentSettingsCamelCaseEnumSystemTextJsonConverter<AgentSettingsOrigin>))]
[Newtonsoft.Json.JsonConverter(typeof(AgentSettingsCamelCaseEnumNewtonsoftJsonConverter))]
public enum AgentSettingsOrigin
{
    Shipped,
    Custom,
}

[JsonConverter(typeof(AgentSettingsFieldTypeSystemTextJsonConverter))]
[Newtonsoft.Json.JsonConverter(typeof(AgentSettingsFieldTypeNewtonsoftJsonConverter))]
public enum AgentSettingsFieldType
{
    Text,
    Multiline,
    Richtext,
    Checkbox,
    Number,
    Droplist,
    Reference,
    Multireference,
    ContentReference,
    Json,
    Script,
    SvgIcon,
}

public interface IAgentSettingsAuthorizer
{
    /// <summary>
    /// action is a free string, not an AgentSettingsChangeAction value.
    /// </summary>
    bool CanManage(AgentSettingsAuthorizationContext context, string action, out string? denialReason);
}

public interface IAgentSettingsSecurityStampAuthority
{
    string? GetCurrentSecurityStamp(ActingSubject subject);
    bool CanManageAgentSettings(ActingSubject subject);
}

public static class AgentSettingsErrorCodes
{
    /// <summary>
    /// The values are lowercase hyphenated strings. Because they are public consts, they are
    /// inlined into compiled callers.
    /// </summary>
    public const string RevisionConflict = "revision-conflict";
    public const string AlreadyExists = "already-exists";
    public const string MutationConflict = "mutation-conflict";
    public const string Locked = "locked";
    public const string ShippedImmutable = "shipped-immutable";
    public const string Validation = "validation";
    public const string NotFound = "not-found";
    public const string Forbidden = "forbidden";
    public const string StoreUnavailable = "store-unavailable";
    public const string ClientOutdated = "client-outdated";
}

public interface IAgentSettingsRepository
{
    AgentSettingsRepositoryState<T> GetState<T>(string area, Guid id);
    IReadOnlyList<AgentSettingsRepositoryState<T>> GetArea<T>(string area);
    /// <summary>
    /// Create states whether the document is expected to be absent. Patch, Delete and Reset take
    /// the expected revision instead, and every write takes a mutation id.
    /// </summary>
    AgentSettingsRepositoryMutationResult<T> Create<T>(string area, Guid id, T intended, bool expectedAbsent, Guid mutationId);
    /// <summary>
    /// Patch receives the change as a function from the current document to the next one. It also
    /// takes a request fingerprint and a flag for whether the change touches the graph.
    /// </summary>
    AgentSettingsRepositoryMutationResult<T> Patch<T>(
        string area,
        Guid id,
        string expectedRevision,
        Guid mutationId,
        object requestFingerprint,
        bool touchesGraph,
        Func<T, T> apply);
    AgentSettingsRepositoryMutationResult<T> Delete<T>(string area, Guid id, string expectedRevision, Guid mutationId);
    AgentSettingsRepositoryMutationResult<T> Reset<T>(string area, Guid id, string expectedRevision, Guid mutationId);
}
