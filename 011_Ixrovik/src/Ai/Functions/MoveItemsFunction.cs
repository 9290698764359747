/*
 * Lets an agent move item roots under one target parent, and suggests a single close GUID when a
 * supplied one has no exact match. ExecuteAsync parses the arguments and resolves the parent and
 * every root by exact coordinate. It requires each root to have a recorded read basis, then moves
 * the roots one by one through EditService and gathers confirmed moves, unconfirmed commits,
 * errors and warnings into a JSON result. GetApprovalInfo re-parses the same arguments to decide
 * approval in supervised mode. NearMissIdSuggestion ignores brace, hyphen and case differences and
 * returns a candidate only when one distinct value is closest within two edits.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Content;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Moves only exact item roots (and their descendants). Reordering siblings is a distinct positioned operation.
/// </summary>
public class MoveItemsFunction(Ixrovik.Agents.IAgentRepository agentRepository, Ixrovik.Operations.EditService editService, Ixrovik.ITraceLog traceLog) : BaseAgentFunction(traceLog)
{
    private readonly Ixrovik.Agents.IAgentRepository _agentRepository = agentRepository;
    private readonly Ixrovik.Operations.EditService _editService = editService;

    public override string FunctionName => "move-items";

    public override string Description => "Moves exact item roots below one exact target-parent coordinate in the same store. Provide coordinateVersion 1 and each root's exact store, GUID, language and version; read each root first. Each root is moved on its own (a root that changed after you read it is not moved); descendant/subtree atomicity and positioned sibling reordering are not provided.";

    public override string DefaultFolderName => "Content";

    /// <summary>
    /// The items array reuses only the properties of CoordinateSchema, so its "target-parent"
    /// description ends up only on targetParent.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context) => Task.FromResult(new GptFunctionParameters
    {
        type = "object",
        properties = new Dictionary<string, GptFunctionParameter>
        {
            ["coordinateVersion"] = new() { type = "integer", description = "Coordinate contract marker; must be 1." },
            ["items"] = new() { type = "array", description = "Exact move roots, each read before.", items = new ArrayItems { type = "object", properties = CoordinateSchema().properties, required = new List<string> { "store", "itemId", "language", "version" } } },
            ["targetParent"] = CoordinateSchema()
        },
        required = new List<string> { "coordinateVersion", "items", "targetParent" }
    });

    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User? user = null)
    {
        // Arguments that are still partial produce a null result, and nothing is read or moved.
        if (!isComplete) return null!;
        // A malformed request returns the contract's own error before any content is read.
        if (!StructuralItemMutationArgumentsContract.TryParseMove(args, out var request, out var structureError)) return new ToolCallResult { Error = structureError };
        try
        {
            // The parent and every root are resolved before any move, so a missing coordinate
            // aborts the whole call with nothing changed.
            var parent = ReadExact(request!.TargetParent);
            var roots = request!.Items.Select(item => new { Request = item, Item = ReadExact(item.Coordinate) }).ToList();
            if (parent == null || roots.Any(root => root.Item == null)) return new ToolCallResult { Error = "One or more exact move coordinates are unavailable; nothing was moved." };
            // Every root needs a write basis recorded by an earlier read. The first root without
            // one blocks all roots, not just itself.
            var blocked = roots.FirstOrDefault(root => AgentWriteBasis.Item(root.Request.Coordinate.ToCoordinate()) == null);
            if (blocked != null) return new ToolCallResult { Error = AgentWriteBasis.ReadFirst(blocked.Item!.Name) };
            var moved = new List<ContentItemDescriptor>(); var refused = new List<MovedItemDto>(); var errors = new List<string>(); var warnings = new List<string>();
            foreach (var root in roots)
            {
                try
                {
                    // With several roots, each move gets a distinct id formed from the call id and
                    // the root GUID in "D" format, for example "c1:<guid>". A single root or a
                    // blank call id keeps the call id unchanged.
                    var rootCallId = roots.Count == 1 || string.IsNullOrWhiteSpace(callId) ? callId : callId + ":" + root.Request.Coordinate.ItemId.ToString("D");
                    // The revision and parent id recorded at read time go to the edit service as
                    // expectations. A root changed since then surfaces as
                    // ContentRevisionConflictException.
                    var expectation = AgentWriteBasis.Item(root.Request.Coordinate.ToCoordinate());
                    var result = await _editService.MoveContentItemAsync(root.Request.Coordinate.ToCoordinate(), expectation?.Revision, request!.TargetParent.ToCoordinate(), context?.Session, user ?? context?.Session?.User, parent.ToItemDescriptor(), rootCallId, context?.CurrentToolCall?.ToolCallId, expectation?.ParentId);
                    moved.Add(result);
                    // Once the move commits, the ledger entry for this coordinate is dropped. With
                    // no current ledger this does nothing.
                    AgentRevisionLedger.Current?.Forget(root.Request.Coordinate.ToCoordinate());
                    // The move is already committed here, so a failed context update is only a
                    // warning. It is reported only when an agent id exists.
                    var added = await AddItemToContextAsync(context, result, _agentRepository, false, "create-item");
                    // The handlers after this block let each root fail on its own. A commit that
                    // could not be confirmed goes to refused plus a warning, a revision conflict
                    // becomes a changed-since-read error, and any other exception becomes an error
                    // with its message.
                    if (context != null && context.Agent?.Id != null && !added) warnings.Add($"{result.Id:D}: move committed, but the agent context was not updated; do not repeat the move");
                }
                catch (StructuralMoveCommittedUnconfirmedException exception) { var outcome = exception.Item; refused.Add(new MovedItemDto { CoordinateVersion = 1, Store = exception.Coordinate.Item.StoreId, Id = exception.Coordinate.Item.ItemId, Language = exception.Coordinate.Locale, Version = exception.Coordinate.Version, Name = outcome?.Name ?? root.Item!.Name, NewPath = outcome?.Path, NewParentStore = exception.TargetParent.Item.StoreId, NewParentId = exception.TargetParent.Item.ItemId, NewParentName = parent.Name }); warnings.Add($"{exception.Coordinate.Item.ItemId:D}: {exception.Message}"); }
                catch (ContentRevisionConflictException changed) { errors.Add($"{root.Request.Coordinate.ItemId:D}: {AgentWriteBasis.Words(changed, AgentWriteBasis.ChangedSinceRead(root.Item!.Name))}"); }
                catch (Exception exception) { errors.Add($"{root.Request.Coordinate.ItemId:D}: {exception.Message}"); }
            }
            // The call fails only when no root was either confirmed or left
            // committed-but-unconfirmed.
            if (moved.Count == 0 && refused.Count == 0) return new ToolCallResult { Error = "Failed to move items: " + string.Join("; ", errors) };
            // Confirmed moves come first, then unconfirmed commits. NewParentId is taken from the
            // moved item's own ParentId.
            var dtos = moved.Select(item => new MovedItemDto { CoordinateVersion = 1, Store = item.StoreId, Id = item.Id, Language = item.LanguageName, Version = item.Version, Name = item.Name, NewPath = item.Path, NewParentStore = parent.StoreId, NewParentId = item.ParentId, NewParentName = parent.Name }).Concat(refused).ToList();
            // MovedCount includes unconfirmed commits, so it can exceed the number of confirmed
            // moves.
            var resultDto = new MoveItemsResultDto { CoordinateVersion = 1, MovedCount = dtos.Count, MovedItems = dtos, Errors = errors, Warnings = warnings };
            // For example, 2 moved roots, 1 conflict and no warnings give "Moved 2 item(s) to 'X';
            // 1 root(s) were refused and 0 warning(s) need attention."
            var summary = errors.Count == 0 && warnings.Count == 0 ? $"Successfully moved {dtos.Count} item(s) to '{parent.Name}' ({parent.Path})" : $"Moved {dtos.Count} item(s) to '{parent.Name}'; {errors.Count} root(s) were refused and {warnings.Count} warning(s) need attention.";
            return new ToolCallResult { Message = summary, Json = JsonConvert.SerializeObject(resultDto) };
        }
        catch (Exception exception) { TraceLog.Error<MoveItemsFunction>("Error moving exact items", exception); return new ToolCallResult { Error = $"Failed to move items: {exception.Message}" }; }
    }

    public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete = false)
    {
        // While arguments are partial, approval stays Pending, which matches ExecuteAsync doing
        // nothing until completion.
        if (!isComplete) return new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting complete arguments to evaluate approval." };
        // An unparsable request still needs approval, so it cannot run silently.
        if (!StructuralItemMutationArgumentsContract.TryParseMove(args, out var request, out var error)) return new ApprovalInfo { Status = ApprovalStatus.Required, Summary = $"This move request is inactive: {error}.", RiskLevel = "medium" };
        // Outside supervised mode, no approval is needed and nothing is resolved.
        if (context?.IsSupervisedMode != true) return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
        // The roots are re-resolved at approval time. Any unresolved coordinate gives a summary
        // that says the request will not be rebound to other items.
        try { var parent = ReadExact(request!.TargetParent); var roots = request.Items.Select(item => ReadExact(item.Coordinate)).ToList(); return parent == null || roots.Any(root => root == null) ? new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "One or more exact move coordinates cannot be resolved; the stored request will not be rebound.", RiskLevel = "medium" } : new ApprovalInfo { Status = ApprovalStatus.Required, Summary = $"This will move {roots.Count} exact root item(s) in store '{parent!.StoreId}' below '{parent.Name}'.", RiskLevel = "medium" }; }
        catch { return new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This exact-coordinate move request could not be evaluated and will not be rebound.", RiskLevel = "medium" }; }
    }

    private static AgentItemRow? ReadExact(StructuralItemMutationArgumentsContract.ExactCoordinate coordinate) => ContractAgentReads.ExactItem(coordinate.Store, coordinate.ItemId, coordinate.Language, coordinate.Version);
    /// <summary>
    /// Shared by targetParent and the items entries. All four fields are required in both places.
    /// </summary>
    private static GptFunctionParameter CoordinateSchema() => new()
    {
        type = "object",
        description = "Exact target-parent coordinate.",
        properties = new Dictionary<string, GptFunctionParameter>
        {
            ["store"] = new() { type = "string", description = "Exact content store identity." },
            ["itemId"] = new() { type = "string", description = "Exact non-empty item GUID; paths are inactive." },
            ["language"] = new() { type = "string", description = "Exact item language." },
            ["version"] = new() { type = "integer", description = "Exact nonnegative item version." }
        },
        required = new List<string> { "store", "itemId", "language", "version" }
    };
}

/// <summary>
/// Conservative advisory matcher for a failed concrete Guid coordinate system.
/// </summary>
public static class NearMissIdSuggestion
{
    /// <summary>
    /// Highest edit distance at which a candidate may still be suggested.
    /// </summary>
    public const int MaxEdits = 2;

    /// <summary>
    /// Returns the single bounded hexadecimal Guid candidate; null means refuse to suggest.
    /// </summary>
    public static string? FindSingleNearMiss(string suppliedId, IEnumerable<string> candidateIds)
    {
        string normalized = Normalize(suppliedId);
        // Candidates must be 32 hex characters after normalizing. A supplied id of 30 to 34
        // characters can reach one within two insertions or deletions, and anything outside that
        // range or non-hex returns null.
        if (normalized.Length is < 30 or > 34 || !IsHex(normalized) || candidateIds == null) return null;
        string? best = null;
        int bestDistance = int.MaxValue;
        bool unique = false;
        foreach (string candidate in candidateIds)
        {
            string item = Normalize(candidate);
            // A candidate identical to the supplied id is not a near miss. Candidates of any other
            // length are skipped.
            if (item.Length != 32 || item == normalized) continue;
            int distance = BoundedEditDistance(normalized, item, MaxEdits);
            if (distance > MaxEdits) continue;
            // A strictly closer candidate replaces the best one and restores uniqueness.
            if (distance < bestDistance) { best = candidate; bestDistance = distance; unique = true; }
            else if (distance == bestDistance && !string.Equals(Normalize(best), item, StringComparison.Ordinal)) unique = false;
        }
        // The original spelling of the candidate is returned, not its normalized form.
        return unique ? best : null;
    }

    private static string Normalize(string? id)
    {
        // An empty result later fails the length check, so null or blank ids yield no suggestion.
        if (string.IsNullOrWhiteSpace(id)) return string.Empty;
        // Braces and hyphens are interchangeable spellings of an identical Guid only.
        var chars = new List<char>(id.Length);
        // Braces and hyphens are removed anywhere, not just at the edges, and letters are
        // lowercased. For example, "{AB-12}" becomes "ab12".
        foreach (char ch in id.Trim()) if (ch is not '{' and not '}' and not '-') chars.Add(char.ToLowerInvariant(ch));
        return new string(chars.ToArray());
    }

    private static bool IsHex(string value)
    {
        // Only lowercase digits are accepted, which is enough because Normalize has already
        // lowercased the input.
        foreach (char ch in value) if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'))) return false;
        return true;
    }

    private static int BoundedEditDistance(string a, string b, int limit)
    {
        // Each length difference costs at least one edit, so a gap above the limit cannot fit.
        if (Math.Abs(a.Length - b.Length) > limit) return limit + 1;
        // Two-row Levenshtein table: previous holds row i-1, and row 0 is the cost of building
        // each prefix of b by insertions.
        var previous = new int[b.Length + 1]; var current = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) previous[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            // Row minima never decrease from one row to the next, so once a whole row exceeds the
            // limit the final distance must exceed it too.
            current[0] = i; int rowMinimum = current[0];
            for (int j = 1; j <= b.Length; j++)
            {
                int substitution = previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1);
                // The minimum of substitution or match, deletion from a, and insertion into a.
                current[j] = Math.Min(substitution, Math.Min(previous[j] + 1, current[j - 1] + 1));
                rowMinimum = Math.Min(rowMinimum, current[j]);
            }
            // The early exit returns limit + 1, which callers treat as too far.
            if (rowMinimum > limit) return limit + 1;
            (previous, current) = (current, previous);
        }
        // After the final swap, previous holds the last computed row.
        return previous[b.Length];
    }
}
