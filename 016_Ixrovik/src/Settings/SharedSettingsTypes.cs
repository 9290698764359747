/*
 * Defines the data types for settings requests, errors, schemas, change events and capabilities.
 * Create and patch requests for skills, tools and folders share one pattern: each optional
 * property has a backing field and a read-only "Specified" flag that only its setter raises. A
 * reader can therefore tell a property that was never assigned from one assigned null. Create
 * variants add ExpectedAbsent and patch variants add ExpectedRevision on top of the same tracked
 * fields. The schema types form a tree (entity, variants, groups, fields, options), and each
 * level's Clone builds new lists down to the options.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using JsonIgnoreAttribute = Newtonsoft.Json.JsonIgnoreAttribute;
using Ixrovik.Content;
using Ixrovik.Search;

namespace Ixrovik.Settings;

/// <summary>
/// Inherits every tracked skill field. ExpectedAbsent defaults to false when the payload omits it.
/// </summary>
public sealed class AgentSkillCreateRequest : AgentSkillMutationRequest
{
    public bool ExpectedAbsent { get; set; }
}

/// <summary>
/// ExpectedRevision defaults to an empty string, not null, when the payload omits it.
/// </summary>
public sealed class AgentSkillPatchRequest : AgentSkillMutationRequest
{
    public string ExpectedRevision { get; set; } = string.Empty;
}

public sealed class SettingsFolderConfig
{
    public string OwnerArea { get; set; } = string.Empty;
    public SettingsId Id { get; set; }
    public SettingsId? ParentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }

    /// <summary>
    /// MemberwiseClone is a shallow copy: each property value is copied as it stands. The strings
    /// are immutable, so sharing them with the original does no harm.
    /// </summary>
    public SettingsFolderConfig Clone() => (SettingsFolderConfig)MemberwiseClone();
}

/// <summary>
/// These are plain properties with no Specified tracking, so an omitted ParentId and an explicit
/// null are indistinguishable here. ParentId is a Guid?, whereas SettingsFolderConfig holds a
/// SettingsId.
/// </summary>
public sealed class AgentSettingsFolderCreateRequest : AgentSettingsCreateRequest
{
    public string OwnerArea { get; set; } = string.Empty;
    public Guid? ParentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

/// <summary>
/// Every property's setter stores the value and raises its flag. Both JSON libraries call a setter
/// only for members present in the payload. Example: {"name": null} leaves Name null with
/// NameSpecified true, while {} leaves both Name null and NameSpecified false. A flag has a private
/// setter, so once set it stays true for the life of the instance.
/// </summary>
public sealed class AgentSettingsFolderPatchRequest : AgentSettingsPatchRequest
{
    private string? _ownerArea;
    /// <summary>
    /// Ignored by both serializers, so the flag never shows up in output and reflects only whether
    /// the OwnerArea setter ran.
    /// </summary>
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool OwnerAreaSpecified { get; private set; }
    public string? OwnerArea
    {
        get => _ownerArea;
        set
        {
            _ownerArea = value;
            OwnerAreaSpecified = true;
        }
    }

    /// <summary>
    /// A ParentId of null with ParentIdSpecified true is a different state from ParentIdSpecified
    /// false, even though both read back as null.
    /// </summary>
    private Guid? _parentId;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ParentIdSpecified { get; private set; }
    public Guid? ParentId
    {
        get => _parentId;
        set
        {
            _parentId = value;
            ParentIdSpecified = true;
        }
    }

    private string? _name;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool NameSpecified { get; private set; }
    public string? Name
    {
        get => _name;
        set
        {
            _name = value;
            NameSpecified = true;
        }
    }

    /// <summary>
    /// The type is int? rather than int, which lets an explicit null be told apart from an explicit
    /// zero.
    /// </summary>
    private int? _sortOrder;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool SortOrderSpecified { get; private set; }
    public int? SortOrder
    {
        get => _sortOrder;
        set
        {
            _sortOrder = value;
            SortOrderSpecified = true;
        }
    }
}

/// <summary>
/// Carries only the expected revision and no entity fields. It defaults to an empty string.
/// </summary>
public sealed class AgentSettingsExpectedRevisionRequest : AgentSettingsMutationRequest
{
    public string ExpectedRevision { get; set; } = string.Empty;
}

/// <summary>
/// This abstract base is shared by the skill create and patch requests, and every property in it
/// follows the backing-field-plus-flag pattern.
/// </summary>
public abstract class AgentSkillMutationRequest : AgentSettingsMutationRequest
{
    private string? _key;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool KeySpecified { get; private set; }
    public string? Key
    {
        get => _key;
        set
        {
            _key = value;
            KeySpecified = true;
        }
    }

    private Guid? _folderId;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool FolderIdSpecified { get; private set; }
    public Guid? FolderId
    {
        get => _folderId;
        set
        {
            _folderId = value;
            FolderIdSpecified = true;
        }
    }

    private bool? _disabled;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool DisabledSpecified { get; private set; }
    public bool? Disabled
    {
        get => _disabled;
        set
        {
            _disabled = value;
            DisabledSpecified = true;
        }
    }

    private string? _description;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool DescriptionSpecified { get; private set; }
    public string? Description
    {
        get => _description;
        set
        {
            _description = value;
            DescriptionSpecified = true;
        }
    }

    private string? _instructions;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool InstructionsSpecified { get; private set; }
    public string? Instructions
    {
        get => _instructions;
        set
        {
            _instructions = value;
            InstructionsSpecified = true;
        }
    }

    /// <summary>
    /// The flag tracks assignment of the list reference only. Calling Add on the list returned by
    /// the getter changes the contents but leaves AllowedAgentProfileIdsSpecified unchanged.
    /// </summary>
    private List<Guid>? _allowedAgentProfileIds;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AllowedAgentProfileIdsSpecified { get; private set; }
    public List<Guid>? AllowedAgentProfileIds
    {
        get => _allowedAgentProfileIds;
        set
        {
            _allowedAgentProfileIds = value;
            AllowedAgentProfileIdsSpecified = true;
        }
    }

    private List<Guid>? _additionalAllowedToolIds;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AdditionalAllowedToolIdsSpecified { get; private set; }
    public List<Guid>? AdditionalAllowedToolIds
    {
        get => _additionalAllowedToolIds;
        set
        {
            _additionalAllowedToolIds = value;
            AdditionalAllowedToolIdsSpecified = true;
        }
    }

    /// <summary>
    /// The allowance, provider and capability values below are held as raw strings, and this type
    /// does no parsing or validation of them.
    /// </summary>
    private string? _contentAllowancesRaw;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ContentAllowancesRawSpecified { get; private set; }
    public string? ContentAllowancesRaw
    {
        get => _contentAllowancesRaw;
        set
        {
            _contentAllowancesRaw = value;
            ContentAllowancesRawSpecified = true;
        }
    }

    private string? _filesystemAllowancesRaw;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool FilesystemAllowancesRawSpecified { get; private set; }
    public string? FilesystemAllowancesRaw
    {
        get => _filesystemAllowancesRaw;
        set
        {
            _filesystemAllowancesRaw = value;
            FilesystemAllowancesRawSpecified = true;
        }
    }

    private string? _providersRaw;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ProvidersRawSpecified { get; private set; }
    public string? ProvidersRaw
    {
        get => _providersRaw;
        set
        {
            _providersRaw = value;
            ProvidersRawSpecified = true;
        }
    }

    private string? _requiredCapabilitiesRaw;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool RequiredCapabilitiesRawSpecified { get; private set; }
    public string? RequiredCapabilitiesRaw
    {
        get => _requiredCapabilitiesRaw;
        set
        {
            _requiredCapabilitiesRaw = value;
            RequiredCapabilitiesRawSpecified = true;
        }
    }
}

/// <summary>
/// Detail and Current are typed as object, so their shape depends on whatever runtime value is
/// assigned. FieldErrors, CurrentRevision and Current are nullable, while Error and Message default
/// to empty strings.
/// </summary>
public sealed class AgentSettingsErrorDto
{
    public string Error { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public object? Detail { get; set; }
    public List<AgentSettingsFieldErrorDto>? FieldErrors { get; set; }
    public string? CurrentRevision { get; set; }
    public object? Current { get; set; }
}

/// <summary>
/// Path names the offending field, and Message describes the problem. Both default to an empty
/// string.
/// </summary>
public sealed class AgentSettingsFieldErrorDto
{
    public string Path { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Version defaults to 1 and Variants to an empty list. That default keeps Clone working, because
/// Select on a null list throws.
/// </summary>
public sealed class SettingsEntitySchema
{
    public string Area { get; set; } = string.Empty;
    public int Version { get; set; } = 1;
    public List<SettingsVariantSchema> Variants { get; set; } = [];

    /// <summary>
    /// Each variant is cloned into a new list, so adding, removing or editing items in the clone's
    /// Variants does not touch the original, and the same holds one level deeper.
    /// </summary>
    public SettingsEntitySchema Clone() => new()
    {
        Area = Area,
        Version = Version,
        Variants = Variants.Select(static variant => variant.Clone()).ToList(),
    };
}

public sealed class SettingsVariantSchema
{
    public Guid? TemplateId { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<SettingsFieldGroup> Groups { get; set; } = [];

    /// <summary>
    /// Groups must be non-null for the same reason as Variants. TemplateId is copied as a value.
    /// </summary>
    public SettingsVariantSchema Clone() => new()
    {
        TemplateId = TemplateId,
        Name = Name,
        Groups = Groups.Select(static group => group.Clone()).ToList(),
    };
}

public sealed class SettingsFieldGroup
{
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public List<SettingsFieldDef> Fields { get; set; } = [];

    /// <summary>
    /// Fields are cloned one by one into a fresh list, which keeps the group copy independent of
    /// the original field definitions.
    /// </summary>
    public SettingsFieldGroup Clone() => new()
    {
        Name = Name,
        SortOrder = SortOrder,
        Fields = Fields.Select(static field => field.Clone()).ToList(),
    };
}

public sealed class SettingsFieldDef
{
    public string Name { get; set; } = string.Empty;
    public string Binding { get; set; } = string.Empty;

    /// <summary>
    /// Each serializer gets its own converter for the field type, so System.Text.Json and
    /// Newtonsoft read and write Type through those converter types rather than their default enum
    /// handling.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(AgentSettingsFieldTypeSystemTextJsonConverter))]
    [Newtonsoft.Json.JsonConverter(typeof(AgentSettingsFieldTypeNewtonsoftJsonConverter))]
    public AgentSettingsFieldType Type { get; set; }

    public string? Source { get; set; }
    public List<SettingsFieldOption>? Options { get; set; }
    public string? HelpText { get; set; }
    public int SortOrder { get; set; }
    public bool ReadOnly { get; set; }

    /// <summary>
    /// A null Options stays null through the ?. operator instead of becoming an empty list. When
    /// Options is set, each option is copied into a new SettingsFieldOption rather than sharing the
    /// original instances.
    /// </summary>
    public SettingsFieldDef Clone() => new()
    {
        Name = Name,
        Binding = Binding,
        Type = Type,
        Source = Source,
        Options = Options?.Select(static option => new SettingsFieldOption
        {
            Value = option.Value,
            Label = option.Label,
        }).ToList(),
        HelpText = HelpText,
        SortOrder = SortOrder,
        ReadOnly = ReadOnly,
    };
}

public sealed class SettingsFieldOption
{
    public string Value { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}

/// <summary>
/// Only Id, Area and Action are non-nullable. Area defaults to an empty string, and the revision,
/// mutation id and both lists may be null.
/// </summary>
public sealed class AgentSettingsChangedEvent
{
    public Guid Id { get; set; }
    public string Area { get; set; } = string.Empty;
    public string? OwnerArea { get; set; }
    public AgentSettingsChangeAction Action { get; set; }
    public string? Revision { get; set; }
    public Guid? MutationId { get; set; }
    public List<Guid>? AffectedDocumentIds { get; set; }
    public List<string>? EmittedEventFingerprints { get; set; }
}

/// <summary>
/// Subject starts as ActingSubject.Unknown and AllowedActions as an empty list. IssuedAt and
/// ExpiresAt hold default(DateTimeOffset) until assigned, and this type itself does no expiry
/// checking.
/// </summary>
public sealed class AgentSettingsCapability
{
    public ActingSubject Subject { get; set; } = ActingSubject.Unknown;
    public Guid OperationId { get; set; }
    public DateTimeOffset IssuedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public List<string> AllowedActions { get; set; } = [];
    public string SecurityStamp { get; set; } = string.Empty;
}

/// <summary>
/// The initializer gives Fields case-insensitive ordinal keys, so "Name" and "name" collide. A
/// dictionary assigned from outside keeps whatever comparer it was built with.
/// </summary>
public sealed class AgentProfileCreateRequest : AgentSettingsCreateRequest
{
    public string Key { get; set; } = string.Empty;
    public Guid? FolderId { get; set; }
    public Dictionary<string, string> Fields { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<AgentPromptConfig> Prompts { get; set; } = [];
    public List<AgentProfileTodoConfig> PreconfiguredTodos { get; set; } = [];
}

/// <summary>
/// Only FolderId is tracked. For Key, Fields, Prompts and PreconfiguredTodos, an omitted value and
/// an explicit null both read back as null and cannot be told apart.
/// </summary>
public sealed class AgentProfilePatchRequest : AgentSettingsPatchRequest
{
    private Guid? _folderId;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool FolderIdSpecified { get; private set; }

    public string? Key { get; set; }
    public Dictionary<string, string>? Fields { get; set; }
    public List<AgentPromptConfig>? Prompts { get; set; }
    public List<AgentProfileTodoConfig>? PreconfiguredTodos { get; set; }

    /// <summary>
    /// Assigning null here still raises FolderIdSpecified, which separates an explicit null folder
    /// from no folder change at all.
    /// </summary>
    public Guid? FolderId
    {
        get => _folderId;
        set
        {
            _folderId = value;
            FolderIdSpecified = true;
        }
    }
}

/// <summary>
/// This abstract base is shared by the tool create and patch requests, and every property uses the
/// same backing-field-plus-flag pattern as the skill requests.
/// </summary>
public abstract class AgentToolMutationRequest : AgentSettingsMutationRequest
{
    private string? _key;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool KeySpecified { get; private set; }
    public string? Key
    {
        get => _key;
        set
        {
            _key = value;
            KeySpecified = true;
        }
    }

    private Guid? _templateId;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool TemplateIdSpecified { get; private set; }
    public Guid? TemplateId
    {
        get => _templateId;
        set
        {
            _templateId = value;
            TemplateIdSpecified = true;
        }
    }

    private Guid? _folderId;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool FolderIdSpecified { get; private set; }
    public Guid? FolderId
    {
        get => _folderId;
        set
        {
            _folderId = value;
            FolderIdSpecified = true;
        }
    }

    private string? _functionName;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool FunctionNameSpecified { get; private set; }
    public string? FunctionName
    {
        get => _functionName;
        set
        {
            _functionName = value;
            FunctionNameSpecified = true;
        }
    }

    private string? _label;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool LabelSpecified { get; private set; }
    public string? Label
    {
        get => _label;
        set
        {
            _label = value;
            LabelSpecified = true;
        }
    }

    private string? _description;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool DescriptionSpecified { get; private set; }
    public string? Description
    {
        get => _description;
        set
        {
            _description = value;
            DescriptionSpecified = true;
        }
    }

    private bool? _hiddenFromMcp;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HiddenFromMcpSpecified { get; private set; }
    /// <summary>
    /// As a tracked bool?, this property has four observable states: unspecified, explicit null,
    /// true and false.
    /// </summary>
    public bool? HiddenFromMcp
    {
        get => _hiddenFromMcp;
        set
        {
            _hiddenFromMcp = value;
            HiddenFromMcpSpecified = true;
        }
    }

    private string? _script;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ScriptSpecified { get; private set; }
    public string? Script
    {
        get => _script;
        set
        {
            _script = value;
            ScriptSpecified = true;
        }
    }

    private string? _schemaJson;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool SchemaJsonSpecified { get; private set; }
    public string? SchemaJson
    {
        get => _schemaJson;
        set
        {
            _schemaJson = value;
            SchemaJsonSpecified = true;
        }
    }

    private string? _approvalScript;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ApprovalScriptSpecified { get; private set; }
    public string? ApprovalScript
    {
        get => _approvalScript;
        set
        {
            _approvalScript = value;
            ApprovalScriptSpecified = true;
        }
    }

    /// <summary>
    /// As with the skill request, only reassigning the list raises the flag. Changing the list in
    /// place does not.
    /// </summary>
    private List<Guid>? _allowedAgentProfileIds;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AllowedAgentProfileIdsSpecified { get; private set; }
    public List<Guid>? AllowedAgentProfileIds
    {
        get => _allowedAgentProfileIds;
        set
        {
            _allowedAgentProfileIds = value;
            AllowedAgentProfileIdsSpecified = true;
        }
    }

    private bool? _autoApproveSpawn;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AutoApproveSpawnSpecified { get; private set; }
    public bool? AutoApproveSpawn
    {
        get => _autoApproveSpawn;
        set
        {
            _autoApproveSpawn = value;
            AutoApproveSpawnSpecified = true;
        }
    }

    private Guid? _modelId;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ModelIdSpecified { get; private set; }
    public Guid? ModelId
    {
        get => _modelId;
        set
        {
            _modelId = value;
            ModelIdSpecified = true;
        }
    }

    private Guid? _linkedServerId;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool LinkedServerIdSpecified { get; private set; }
    public Guid? LinkedServerId
    {
        get => _linkedServerId;
        set
        {
            _linkedServerId = value;
            LinkedServerIdSpecified = true;
        }
    }

    private string? _mcpSchemaJson;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool McpSchemaJsonSpecified { get; private set; }
    public string? McpSchemaJson
    {
        get => _mcpSchemaJson;
        set
        {
            _mcpSchemaJson = value;
            McpSchemaJsonSpecified = true;
        }
    }

    /// <summary>
    /// AvailableSizes and the quality and moderation options below are kept as plain strings, and
    /// no parsing happens in this type.
    /// </summary>
    private string? _availableSizes;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AvailableSizesSpecified { get; private set; }
    public string? AvailableSizes
    {
        get => _availableSizes;
        set
        {
            _availableSizes = value;
            AvailableSizesSpecified = true;
        }
    }

    private string? _availableQualityOptions;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AvailableQualityOptionsSpecified { get; private set; }
    public string? AvailableQualityOptions
    {
        get => _availableQualityOptions;
        set
        {
            _availableQualityOptions = value;
            AvailableQualityOptionsSpecified = true;
        }
    }

    private string? _availableModerationOptions;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AvailableModerationOptionsSpecified { get; private set; }
    public string? AvailableModerationOptions
    {
        get => _availableModerationOptions;
        set
        {
            _availableModerationOptions = value;
            AvailableModerationOptionsSpecified = true;
        }
    }

    private bool? _createUserFolders;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool CreateUserFoldersSpecified { get; private set; }
    public bool? CreateUserFolders
    {
        get => _createUserFolders;
        set
        {
            _createUserFolders = value;
            CreateUserFoldersSpecified = true;
        }
    }

    private Guid? _defaultMediaFolderId;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool DefaultMediaFolderIdSpecified { get; private set; }
    public Guid? DefaultMediaFolderId
    {
        get => _defaultMediaFolderId;
        set
        {
            _defaultMediaFolderId = value;
            DefaultMediaFolderIdSpecified = true;
        }
    }

    /// <summary>
    /// No comparer is set here, unlike AgentProfileCreateRequest.Fields, so key lookups use
    /// whatever comparer the assigned dictionary has. The default Dictionary comparer is
    /// case-sensitive.
    /// </summary>
    private Dictionary<string, string>? _extraFields;
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ExtraFieldsSpecified { get; private set; }
    public Dictionary<string, string>? ExtraFields
    {
        get => _extraFields;
        set
        {
            _extraFields = value;
            ExtraFieldsSpecified = true;
        }
    }
}

/// <summary>
/// Adds ExpectedAbsent, which defaults to false, on top of every tracked tool field.
/// </summary>
public sealed class AgentToolCreateRequest : AgentToolMutationRequest
{
    public bool ExpectedAbsent { get; set; }
}

/// <summary>
/// Adds ExpectedRevision, which defaults to an empty string, on top of every tracked tool field.
/// </summary>
public sealed class AgentToolPatchRequest : AgentToolMutationRequest
{
    public string ExpectedRevision { get; set; } = string.Empty;
}
