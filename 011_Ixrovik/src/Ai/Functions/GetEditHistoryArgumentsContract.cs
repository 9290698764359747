/*
 * Turns the JSON arguments of the edit history tool into a typed Arguments object. Checks run in a
 * fixed order, first unknown keys, then store, itemId, language, version, fieldId and limit, and
 * the first failure returns false with its message. Optional values that are absent or JSON null
 * stay null.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Parses and validates the arguments of the edit history tool.
/// </summary>
public static class GetEditHistoryArgumentsContract
{
    public const string ToolName = "get-edit-history";

    /// <summary>
    /// Any key outside this list makes the parse fail through UnknownArgument.
    /// </summary>
    private static readonly string[] Allowed =
    {
        "store",
        "itemId",
        "language",
        "version",
        "fieldId",
        "limit"
    };

    /// <summary>
    /// Null Version, FieldId or Limit means the caller left that argument out.
    /// </summary>
    public sealed class Arguments
    {
        public string Store { get; set; } = null!;
        public Guid ItemId { get; set; }
        public string Language { get; set; } = null!;
        public int? Version { get; set; }
        public Guid? FieldId { get; set; }
        public int? Limit { get; set; }
    }

    public static bool TryParse(string json, out Arguments? parsed, out string? error)
    {
        // Stays null on every failure path; it is set only just before returning true.
        parsed = null;
        var argumentsObject = AgentToolArguments.ParseObject(json);
        if (argumentsObject is null)
        {
            error = "get-edit-history takes one argument object with store, itemId and language";
            return false;
        }

        error = AgentToolArguments.UnknownArgument(argumentsObject, Allowed);
        if (error is not null)
            return false;

        var store = AgentToolArguments.ExactStoreOf(argumentsObject, "store");
        if (store is null)
        {
            error = AgentToolArguments.StoreRequired("store");
            return false;
        }

        // itemId must be a string that parses as a GUID after trimming and is not Guid.Empty; a
        // missing value becomes an empty string and fails.
        if (!Guid.TryParse(PageMutationArgumentsContract.ExactString(argumentsObject, "itemId")?.Trim() ?? string.Empty, out var itemId) || itemId == Guid.Empty)
        {
            error = "itemId must be the item's GUID";
            return false;
        }

        var language = PageMutationArgumentsContract.ExactString(argumentsObject, "language");
        // Surrounding whitespace is rejected rather than trimmed, so " en" fails, and so do "*"
        // and a blank value.
        if (string.IsNullOrWhiteSpace(language) || language == "*" || language != language.Trim())
        {
            error = "language is required: the item's exact locale";
            return false;
        }

        int? version = null;
        // A present, non-null version must be a JSON integer from 0 to int.MaxValue: 2.5, -1 and
        // 3000000000 all fail. JSON null counts as left out.
        if (argumentsObject["version"] is { Type: not JTokenType.Null } versionToken &&
            (versionToken.Type != JTokenType.Integer || !long.TryParse(versionToken.ToString(), out var tokenVersion) ||
             tokenVersion is < 0 or > int.MaxValue))
        {
            error = "version must be nonnegative (0 is Current in an unversioned store); leave it out for all versions";
            return false;
        }
        else if (argumentsObject["version"] is { Type: not JTokenType.Null } present)
        {
            // This cast cannot overflow because the range was checked above.
            version = (int)long.Parse(present.ToString());
        }

        Guid? fieldId = null;
        // fieldId must be a JSON string; after trimming, an empty string counts as no field, and
        // anything else must parse as a GUID.
        if (argumentsObject["fieldId"] is { Type: not JTokenType.Null } fieldToken)
        {
            var fieldText = fieldToken.Type == JTokenType.String ? ((string)fieldToken!).Trim() : null;
            if (fieldText is null || (fieldText.Length > 0 && !Guid.TryParse(fieldText, out _)))
            {
                error = "fieldId must be a field GUID";
                return false;
            }

            if (fieldText.Length > 0)
                fieldId = Guid.Parse(fieldText);
        }

        int? limit = null;
        // limit may be any JSON integer whose text parses as a long; no sign or range check is
        // made here.
        if (argumentsObject["limit"] is { Type: not JTokenType.Null } limitToken &&
            (limitToken.Type != JTokenType.Integer || !long.TryParse(limitToken.ToString(), out var tokenLimit)))
        {
            error = "limit must be an integer";
            return false;
        }
        else if (argumentsObject["limit"] is { Type: not JTokenType.Null } present)
        {
            // Values outside the int range are clamped: 5000000000 becomes int.MaxValue and
            // -5000000000 becomes int.MinValue.
            limit = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, long.Parse(present.ToString())));
        }

        parsed = new Arguments
        {
            Store = store,
            ItemId = itemId,
            Language = language,
            Version = version,
            FieldId = fieldId,
            Limit = limit
        };
        return true;
    }
}
