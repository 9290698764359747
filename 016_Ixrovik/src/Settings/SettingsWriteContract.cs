using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Settings;

/// <summary>
/// What keeps a stale editor from losing a setting quietly: a write body naming members its contract does not
/// declare, or fields that are retired, surfaces as <see cref="AgentSettingsOperationException"/> with the
/// client-outdated kind.
/// </summary>
public static class SettingsWriteContract
{
    /// <summary>
    /// The notice the editors show verbatim.
    /// </summary>
    public const string ClientOutdatedMessage =
        "This editor was loaded before the server was updated, and the change was not saved. Reload the page and try again.";

    /// <summary>
    /// The retired-key table's check constraint, by name. A violation counts only when the provider reports
    /// number 547 and its message names this constraint, since the number alone would also catch every foreign
    /// key on the settings row set.
    /// </summary>
    public const string RetiredKeyConstraint = "CK_Ixrovik_Settings_RetiredAllowanceKeys";

    /// <summary>
    /// The number is read by reflection, so no particular database provider is referenced here.
    /// </summary>
    private const int ConstraintViolation = 547;
    private const string ContentHashMember = "contentHash";

    /// <summary>
    /// Rejects a write body whose members are not the contract's, throwing the client-outdated conflict.
    /// </summary>
    public static void Validate(JToken body, string area, Type contract)
    {
        if (contract == null)
            throw new ArgumentNullException(nameof(contract));

        // A body that is not a JSON object yields no problems and passes.
        var unknown = Problems(body as JObject, area, contract, tolerateContentHash: false);
        if (unknown.Count > 0)
            throw ClientOutdated(unknown);
    }

    /// <summary>
    /// Every member of a persisted document that its contract does not declare, tolerating the content hash.
    /// Empty where the area is not one this contract guards.
    /// </summary>
    public static IReadOnlyList<AgentSettingsFieldErrorDto> DocumentProblems(string area, string json)
    {
        // Only areas with a stored contract are checked; any other area reports nothing.
        var contract = StoredContract(area);
        if (contract == null)
            return Array.Empty<AgentSettingsFieldErrorDto>();

        JToken parsed;
        try
        {
            // A null document is parsed as empty text, which throws and is reported as invalid
            // JSON.
            parsed = JToken.Parse(json ?? string.Empty);
        }
        catch (JsonException)
        {
            return new[] { Error("$", "The document is not valid JSON.") };
        }

        if (parsed is not JObject document)
            return new[] { Error("$", "The document is not a JSON object.") };

        return Problems(document, area, contract, tolerateContentHash: true);
    }

    /// <summary>
    /// Rejects a change that names a field one of the guards reports as retired for the area. Never fires while
    /// no guard declares anything retired.
    /// </summary>
    public static void RequireNoRetiredFields(IEnumerable<IRetiredSettingsFields>? retired, string area, IEnumerable<string>? fieldNames)
    {
        // Null guards are skipped, and an empty or null guard list means nothing is retired.
        var guards = (retired ?? Enumerable.Empty<IRetiredSettingsFields>()).Where(guard => guard != null).ToList();
        if (guards.Count == 0 || fieldNames == null)
            return;

        // Each retired name gives one error whose path is "fields." followed by the name.
        var errors = fieldNames
            .Where(name => !string.IsNullOrEmpty(name) && guards.Any(guard => guard.IsRetired(area, name)))
            .Select(name => Error("fields." + name, $"'{name}' is a retired {area} field."))
            .ToList();
        if (errors.Count > 0)
            throw ClientOutdated(errors);
    }

    /// <summary>
    /// Whether a database exception anywhere in the chain of wrappers is a violation of the retired-key
    /// constraint: the number must match and the message must name the constraint, matched without case.
    /// </summary>
    public static bool IsRetiredKeyViolation(Exception exception)
    {
        for (var current = exception; current != null; current = current.InnerException)
        {
            if (current is DbException database)
            {
                // Providers without a public Number property never match.
                var number = database.GetType().GetProperty("Number", BindingFlags.Public | BindingFlags.Instance)?.GetValue(database, null);
                if (number != null && Convert.ToInt32(number) == ConstraintViolation
                    && (database.Message ?? string.Empty).IndexOf(RetiredKeyConstraint, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
        }

        return false;
    }

    public static AgentSettingsOperationException ClientOutdated(IReadOnlyList<AgentSettingsFieldErrorDto>? fieldErrors = null, Exception? innerException = null)
    {
        return new AgentSettingsOperationException(
            "client-outdated",
            ClientOutdatedMessage,
            fieldErrors: fieldErrors,
            innerException: innerException);
    }

    /// <summary>
    /// The contract behind a settings area the agent surface stores as it sends it, or null for an area this guard has no
    /// business with.
    /// </summary>
    public static Type? StoredContract(string area) => area switch
    {
        "agent-skills" => typeof(AgentSkillConfig),
        "agent-profiles" => typeof(AgentProfileConfig),
        _ => null
    };

    /// <summary>
    /// The JSON member names a contract reads, honouring the names and exclusions its attributes declare.
    /// </summary>
    public static IReadOnlyCollection<string> DeclaredMembers(Type contract)
    {
        // Case-insensitive, so a body member differing only in case from a declared name is
        // accepted.
        var members = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in contract.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // Indexers are skipped because they have no JSON member name.
            if (property.GetIndexParameters().Length > 0)
                continue;
            if (property.GetCustomAttribute<JsonIgnoreAttribute>() != null
                || property.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() != null)
                continue;

            // A Newtonsoft name wins over a System.Text.Json name, and either wins over the CLR
            // name.
            members.Add(property.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName
                        ?? property.GetCustomAttribute<System.Text.Json.Serialization.JsonPropertyNameAttribute>()?.Name
                        ?? property.Name);
        }

        return members;
    }

    private static List<AgentSettingsFieldErrorDto> Problems(JObject? body, string area, Type contract, bool tolerateContentHash)
    {
        var errors = new List<AgentSettingsFieldErrorDto>();
        if (body == null)
            return errors;

        var known = DeclaredMembers(contract);
        foreach (var property in body.Properties())
        {
            if (known.Contains(property.Name))
                continue;
            // Only stored documents may carry the content hash; a write body naming it is
            // rejected.
            if (tolerateContentHash && string.Equals(property.Name, ContentHashMember, StringComparison.OrdinalIgnoreCase))
                continue;

            errors.Add(Error(property.Name, $"'{property.Name}' is not part of the {area} contract."));
        }

        return errors;
    }

    private static AgentSettingsFieldErrorDto Error(string path, string message)
    {
        return new AgentSettingsFieldErrorDto { Path = path, Message = message };
    }
}
