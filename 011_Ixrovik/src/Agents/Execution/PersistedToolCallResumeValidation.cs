/*
 * Checks the stored arguments of a tool call before a resumed run executes it, and turns a failure
 * into a message telling the model the call did not run. Validate looks the tool name up in a
 * case-insensitive table of validators. Each validator wraps a tool's own argument parser and
 * reports failure through NotExecuted with a repair hint. Names missing from the table fall back
 * to the tool policy's optional check, and a call that no check rejects passes.
 */
using Ixrovik.Ai.Functions;
using Ixrovik.Ai.Functions.Renderings;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Outcome of a check: Error is null when valid and holds the full not-executed message when
/// invalid. Instances come only from the two factories.
/// </summary>
public sealed class PersistedToolCallResumeValidationResult
{
    private PersistedToolCallResumeValidationResult(bool isValid, string error)
    {
        IsValid = isValid;
        Error = error;
    }

    public bool IsValid { get; }

    public string Error { get; }

    public static PersistedToolCallResumeValidationResult Valid()
        => new(true, null);

    public static PersistedToolCallResumeValidationResult Invalid(string error)
        => new(false, error);
}

public static class PersistedToolCallResumeValidation
{
    /// <summary>
    /// Matches the argument checks with the parsed value dropped, so both method groups such as
    /// TryValidatePersistedArguments and lambdas that discard a TryParse result can be stored.
    /// </summary>
    private delegate bool CanonicalParser(string json, out string error);

    /// <summary>
    /// Built once, when the type is first used. ToDictionary throws on a second validator with the
    /// same tool name, ignoring case, which would make the type fail to initialise, so each name
    /// may appear only once. Lambda entries discard the parsed arguments and keep only the error
    /// text. The item-link entries also pass the tool name into their shared parser.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IPersistedToolCallResumeValidator> Validators =
        new IPersistedToolCallResumeValidator[]
        {
            new LoadItemResumeValidator(),
            new GetItemsResumeValidator(),
            new GetChildrenResumeValidator(),
            new GetDescendantsResumeValidator(),
            new CanonicalResumeValidator("get-image-description", (string json, out string error) => GetImageDescriptionArgumentsContract.TryParse(json, out _, out error)),
            new CanonicalResumeValidator("get-page-content", (string json, out string error) => GetPageContentArgumentsContract.TryParse(json, out _, out error)),
            new CanonicalResumeValidator("edit-fields", (string json, out string error) => EditFieldsArgumentsContract.TryParse(json, out _, out error)),
            new CanonicalResumeValidator("create-item", (string json, out string error) => CreateItemArgumentsContract.TryParse(json, out _, out error)),
            new CanonicalResumeValidator("add-version", (string json, out string error) => AddVersionArgumentsContract.TryParse(json, out _, out error)),
            new CanonicalResumeValidator("add-component", AddComponentFunction.TryValidatePersistedArguments),
            new CanonicalResumeValidator("remove-component", RemoveComponentFunction.TryValidatePersistedArguments),
            new CanonicalResumeValidator("move-components", MoveComponentsFunction.TryValidatePersistedArguments),
            new CanonicalResumeValidator("personalize-component", PersonalizeComponentFunction.TryValidatePersistedArguments),
            new CanonicalResumeValidator("convert-components", ConvertComponentsFunction.TryValidatePersistedArguments),
            new CanonicalResumeValidator("create-rendering", DynamicRenderingToolArguments.TryValidatePersistedCreate),
            new CanonicalResumeValidator("update-rendering", DynamicRenderingToolArguments.TryValidatePersistedUpdate),
            new CanonicalResumeValidator("copy-item", (string json, out string error) => StructuralItemMutationArgumentsContract.TryParseCopy(json, out _, out error)),
            new CanonicalResumeValidator("move-items", (string json, out string error) => StructuralItemMutationArgumentsContract.TryParseMove(json, out _, out error)),
            new CanonicalResumeValidator("get-languages-and-versions", (string json, out string error) => GetLanguagesAndVersionsArgumentsContract.TryParse(json, out _, out error)),
            new CanonicalResumeValidator("get-placeholders", (string json, out string error) => PageReadArgumentsContract.TryParsePlaceholders(json, out _, out error)),
            new CanonicalResumeValidator("get-component-personalization", (string json, out string error) => PageReadArgumentsContract.TryParsePersonalization(json, out _, out error)),
            new CanonicalResumeValidator("select-component-types", SelectComponentTypesFunction.TryValidatePersistedArguments),
            new CanonicalResumeValidator("get-insertoptions", (string json, out string error) => GetInsertOptionsArgumentsContract.TryParse(json, out _, out error)),
            new CanonicalResumeValidator("ask-questionnaire", AskQuestionnaireFunction.TryValidatePersistedArguments),
            new CanonicalResumeValidator("get-item-referrers", (string json, out string error) => ItemLinksArgumentsContract.TryParse("get-item-referrers", json, out _, out error)),
            new CanonicalResumeValidator("get-item-outgoing-links", (string json, out string error) => ItemLinksArgumentsContract.TryParse("get-item-outgoing-links", json, out _, out error)),
            new CanonicalResumeValidator("graphql_set_suggestion", GraphqlSetSuggestionFunction.TryValidatePersistedArguments),
            new CanonicalResumeValidator("get-edit-history", (string json, out string error) => GetEditHistoryArgumentsContract.TryParse(json, out _, out error)),
            new CanonicalResumeValidator("get-reviews", (string json, out string error) => GetReviewsArgumentsContract.TryParse(json, out _, out error)),
            new CanonicalResumeValidator("create-review", CreateReviewFunction.TryValidatePersistedArguments),
            new CanonicalResumeValidator("update-review", UpdateReviewFunction.TryValidatePersistedArguments),
            new CanonicalResumeValidator("suggest-field-edit", SuggestFieldEditFunction.TryValidatePersistedArguments),
            new CanonicalResumeValidator("notify-user", NotifyUserFunction.TryValidatePersistedArguments),
            new CanonicalResumeValidator("get-workflow-state", (string json, out string error) => WorkflowToolHelper.TryParseRead(json, out _, out error)),
            new CanonicalResumeValidator("execute-workflow-command", (string json, out string error) => WorkflowToolHelper.TryParseExecute(json, out _, out error)),
            new SingleItemMutationResumeValidator("delete-item", isRename: false),
            new SingleItemMutationResumeValidator("rename-item", isRename: true),
            new CaptureToolResumeValidator("capture-page-dom"),
            new CaptureToolResumeValidator("capture-page-screenshot"),
            new CaptureToolResumeValidator("create-component-thumbnail"),
            new CaptureToolResumeValidator("get-rendering-host-context")
        }.ToDictionary(validator => validator.ToolName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Example: "GET-ITEMS" finds the get-items validator because the table ignores case. An
    /// unknown name passes when it has no policy, when its policy has no persisted-argument check,
    /// or when that check returns null.
    /// </summary>
    public static PersistedToolCallResumeValidationResult Validate(string functionName, string functionArguments)
    {
        // A blank tool name is treated as valid without consulting any check.
        if (string.IsNullOrWhiteSpace(functionName))
            return PersistedToolCallResumeValidationResult.Valid();

        if (Validators.TryGetValue(functionName, out var validator))
            return validator.Validate(functionArguments);

        // The null-conditional chain yields null when there is no policy or no check, which counts
        // as passing. A non-null string is the policy's error text.
        var policyError = AgentToolPolicies.Of(functionName)?.ValidatePersistedArguments?.Invoke(functionArguments);
        if (policyError is not null)
        {
            return PersistedToolCallResumeValidationResult.Invalid(NotExecuted(
                functionName,
                policyError,
                "Repair the source coordinate and resubmit a new call."));
        }

        return PersistedToolCallResumeValidationResult.Valid();
    }

    /// <summary>
    /// Composes the model-facing message. Example: NotExecuted("get-items", "itemIds is empty",
    /// "Repair the source coordinates and resubmit a new call.") gives "This get-items call was not
    /// executed and nothing was changed: itemIds is empty. Repair the source coordinates and
    /// resubmit a new call. Then go on with the task." An error text should not end with its own
    /// full stop, since one is added after it.
    /// </summary>
    internal static string NotExecuted(string toolName, string error, string how)
        => $"This {toolName} call was not executed and nothing was changed: {error}. {how} Then go on with the task.";

    /// <summary>
    /// Generic validator whose parser is supplied at construction. Every instance uses the plural
    /// "coordinates" repair hint, whatever the tool.
    /// </summary>
    private sealed class CanonicalResumeValidator : IPersistedToolCallResumeValidator
    {
        private readonly CanonicalParser _parse;

        public CanonicalResumeValidator(string toolName, CanonicalParser parse)
        {
            ToolName = toolName;
            _parse = parse;
        }

        public string ToolName { get; }

        /// <summary>
        /// Returns Valid when the parser succeeds. Otherwise the parser's error is wrapped with
        /// this validator's tool name.
        /// </summary>
        public PersistedToolCallResumeValidationResult Validate(string functionArguments)
            => _parse(functionArguments, out var error)
                ? PersistedToolCallResumeValidationResult.Valid()
                : PersistedToolCallResumeValidationResult.Invalid(NotExecuted(
                    ToolName,
                    error,
                    "Repair the source coordinates and resubmit a new call."));
    }

    /// <summary>
    /// Same pattern as the generic validator but with the name and parser fixed. It uses the
    /// singular "coordinate" hint.
    /// </summary>
    private sealed class GetDescendantsResumeValidator : IPersistedToolCallResumeValidator
    {
        public string ToolName => "get-descendants";

        public PersistedToolCallResumeValidationResult Validate(string functionArguments)
            => GetDescendantsArgumentsContract.TryParse(functionArguments, out _, out var error)
                ? PersistedToolCallResumeValidationResult.Valid()
                : PersistedToolCallResumeValidationResult.Invalid(NotExecuted(
                    "get-descendants",
                    error,
                    "Repair the source coordinate and resubmit a new call."));
    }

    /// <summary>
    /// Fixed to the get-children parser with the singular "coordinate" hint.
    /// </summary>
    private sealed class GetChildrenResumeValidator : IPersistedToolCallResumeValidator
    {
        public string ToolName => "get-children";

        public PersistedToolCallResumeValidationResult Validate(string functionArguments)
            => GetChildrenArgumentsContract.TryParse(functionArguments, out _, out var error)
                ? PersistedToolCallResumeValidationResult.Valid()
                : PersistedToolCallResumeValidationResult.Invalid(NotExecuted(
                    "get-children",
                    error,
                    "Repair the source coordinate and resubmit a new call."));
    }

    /// <summary>
    /// Fixed to the get-items parser. It keeps the plural "coordinates" hint like the generic
    /// entries.
    /// </summary>
    private sealed class GetItemsResumeValidator : IPersistedToolCallResumeValidator
    {
        public string ToolName => "get-items";

        public PersistedToolCallResumeValidationResult Validate(string functionArguments)
            => GetItemsArgumentsContract.TryParse(functionArguments, out _, out var error)
                ? PersistedToolCallResumeValidationResult.Valid()
                : PersistedToolCallResumeValidationResult.Invalid(NotExecuted(
                    "get-items",
                    error,
                    "Repair the source coordinates and resubmit a new call."));
    }

    /// <summary>
    /// One class serves both delete-item and rename-item. The flag picks which parser of the shared
    /// contract runs, and the hint lists the coordinate fields a resubmitted call must carry.
    /// </summary>
    private sealed class SingleItemMutationResumeValidator : IPersistedToolCallResumeValidator
    {
        private readonly bool _isRename;

        public SingleItemMutationResumeValidator(string toolName, bool isRename)
        {
            ToolName = toolName;
            _isRename = isRename;
        }

        public string ToolName { get; }

        /// <summary>
        /// error is declared by out var in the rename branch and reused by out in the delete
        /// branch. Only one branch runs, and either one assigns error before the Invalid path reads
        /// it.
        /// </summary>
        public PersistedToolCallResumeValidationResult Validate(string functionArguments)
            => (_isRename
                    ? SingleItemMutationArgumentsContract.TryParseRename(functionArguments, out _, out var error)
                    : SingleItemMutationArgumentsContract.TryParseDelete(functionArguments, out _, out error))
                ? PersistedToolCallResumeValidationResult.Valid()
                : PersistedToolCallResumeValidationResult.Invalid(NotExecuted(
                    ToolName,
                    error,
                    "Repair the source coordinate, then resubmit a new call with coordinateVersion 1, exact store, itemId, language and nonnegative integer version."));
    }

    /// <summary>
    /// The load-item hint names the tool and every coordinate field, so the model can build a fresh
    /// call from it.
    /// </summary>
    private sealed class LoadItemResumeValidator : IPersistedToolCallResumeValidator
    {
        public string ToolName => "load-item";

        public PersistedToolCallResumeValidationResult Validate(string functionArguments)
            => LoadItemArgumentsContract.TryParse(functionArguments, out _, out var error)
                ? PersistedToolCallResumeValidationResult.Valid()
                : PersistedToolCallResumeValidationResult.Invalid(NotExecuted(
                    "load-item",
                    error,
                    "Repair the source coordinate and resubmit a new load-item call with coordinateVersion 1, exact store, itemId, language, and a nonnegative integer version."));
    }

    /// <summary>
    /// Covers the capture-style tools listed in the table. The tool name goes into the shared
    /// contract's check as well as into the message.
    /// </summary>
    private sealed class CaptureToolResumeValidator : IPersistedToolCallResumeValidator
    {
        public CaptureToolResumeValidator(string toolName)
        {
            ToolName = toolName;
        }

        public string ToolName { get; }

        public PersistedToolCallResumeValidationResult Validate(string functionArguments)
            => CaptureToolArgumentsContract.TryValidatePersisted(ToolName, functionArguments, out var error)
                ? PersistedToolCallResumeValidationResult.Valid()
                : PersistedToolCallResumeValidationResult.Invalid(NotExecuted(
                    ToolName,
                    error,
                    "Repair the source coordinate and resubmit a new call with the exact store, item ID, language, and a nonnegative integer version."));
    }
}
