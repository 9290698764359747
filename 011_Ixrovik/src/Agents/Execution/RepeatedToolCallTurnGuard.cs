using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Backstop against a model repeating the *same* tool-call turn indefinitely.
///
/// <list type="bullet">
///   <item><description>"Identical" means the same set of calls (function name plus JSON-normalised
///   arguments) as the previous turn's batch.</description></item>
///   <item><description>Identical turns below the limit are tolerated. Once the streak reaches one
///   less than the limit, calls repeated from the previous turn are refused, and the model is told
///   so in that turn's results.</description></item>
///   <item><description>Status-poll functions are exempt: re-checking status with identical
///   arguments is the way to wait.</description></item>
/// </list>
/// </summary>
public sealed class RepeatedToolCallTurnGuard
{
    /// <summary>Default number of identical turns in a row that make up the limit.</summary>
    public const int DefaultMaxConsecutiveIdenticalTurns = 3;

    /// <summary>
    /// Status checks that are re-posted with identical arguments while waiting for another agent or
    /// job. Functions whose tool policy marks them as a status poll are exempt through that instead
    /// of being listed here.
    /// </summary>
    private static readonly HashSet<string> ExemptFunctionNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "query-agent-status",
        "get-project-hierarchy-status"
    };

    private readonly int _maxConsecutiveIdenticalTurns;

    private HashSet<string> _previousTurnSignatures = new(StringComparer.Ordinal);

    public RepeatedToolCallTurnGuard(int maxConsecutiveIdenticalTurns = DefaultMaxConsecutiveIdenticalTurns)
    {
        // Values below 2 are raised to 2; with a limit of 1, refusal would begin on the first
        // turn, before anything had repeated.
        _maxConsecutiveIdenticalTurns = Math.Max(2, maxConsecutiveIdenticalTurns);
    }

    /// <summary>Number of identical turns allowed in a row before the loop breaker fires.</summary>
    public int MaxConsecutiveIdenticalTurns => _maxConsecutiveIdenticalTurns;

    /// <summary>How many consecutive turns have carried the same tool-call batch as the last one.</summary>
    public int IdenticalTurnStreak { get; private set; }

    /// <summary>
    /// True when the current streak has reached the limit.
    /// </summary>
    public bool LimitReached => IdenticalTurnStreak >= _maxConsecutiveIdenticalTurns;

    /// <summary>
    /// True once the streak has gone past the limit, i.e. the same turn was issued again after its
    /// calls were refused; see <see cref="BuildStopMessage"/>.
    /// </summary>
    public bool LimitExceeded => IdenticalTurnStreak > _maxConsecutiveIdenticalTurns;

    /// <summary>
    /// Decides whether a call the model issued this turn should be refused instead of executed.
    ///
    /// A call is refused only when all of these hold:
    /// <list type="bullet">
    ///   <item><description>The streak is at least one less than the limit.</description></item>
    ///   <item><description>The function is not an exempt status poll.</description></item>
    ///   <item><description>The previous turn carried this same call (same function, same
    ///   normalised arguments).</description></item>
    /// </list>
    /// </summary>
    public bool ShouldRefuse(string functionName, string arguments)
    {
        // With the default limit of 3, refusal starts once two identical turns have been recorded,
        // so a third identical call is refused rather than run.
        if (IdenticalTurnStreak < _maxConsecutiveIdenticalTurns - 1)
        {
            return false;
        }

        if (IsExempt(functionName))
        {
            return false;
        }

        // Only calls present in the previous batch are refused; a new call in the same turn still
        // runs.
        return _previousTurnSignatures.Contains(Signature(functionName, arguments));
    }

    /// <summary>
    /// Records the batch the model issued and returns the resulting streak length.
    /// </summary>
    public int CompleteTurn(IEnumerable<KeyValuePair<string, string>> calls)
    {
        // A set ignores order and duplicates: calls to A then B match a turn of B, A, A.
        var signatures = new HashSet<string>(StringComparer.Ordinal);
        foreach (var call in calls ?? Enumerable.Empty<KeyValuePair<string, string>>())
        {
            // Exempt polls are left out of the signature, so a turn of the same calls plus a poll
            // still counts as identical.
            if (IsExempt(call.Key))
            {
                continue;
            }
            signatures.Add(Signature(call.Key, call.Value));
        }

        if (signatures.Count == 0)
        {
            // A turn of only exempt polls resets the streak.
            IdenticalTurnStreak = 0;
        }
        else if (_previousTurnSignatures.Count > 0 && signatures.SetEquals(_previousTurnSignatures))
        {
            IdenticalTurnStreak++;
        }
        else
        {
            IdenticalTurnStreak = 1;
        }

        // Replaced every turn, so refusal is judged only against the turn immediately before.
        _previousTurnSignatures = signatures;
        return IdenticalTurnStreak;
    }

    public string BuildRefusalMessage(string functionName)
    {
        var label = string.IsNullOrWhiteSpace(functionName) ? "This tool call" : $"The '{functionName}' call";

        return $"{label} was not executed: the identical call has now been issued on {_maxConsecutiveIdenticalTurns} consecutive turns " +
               "and the previous results are already in the conversation. Do not repeat it. Use the earlier result, change the approach, or finish the task.";
    }

    public string BuildStopMessage()
    {
        return $"Stopped: the same tool call turn was repeated {IdenticalTurnStreak} times in a row, including after the " +
               "calls were refused. The agent is not making progress; review the conversation before resuming.";
    }

    /// <summary>
    /// Status polls are exempt from refusal: either listed by name or marked as a status poll by
    /// their tool policy.
    /// </summary>
    public static bool IsExempt(string functionName)
    {
        if (string.IsNullOrWhiteSpace(functionName))
        {
            return false;
        }

        if (ExemptFunctionNames.Contains(functionName))
        {
            return true;
        }

        // Names not listed fall back to the tool policy; an unknown tool with no policy is not
        // exempt.
        return AgentToolPolicies.Of(functionName)?.IsStatusPoll ?? false;
    }

    internal static string Signature(string functionName, string arguments)
    {
        // The newline separates name and arguments so a name ending in argument text cannot
        // collide with another signature.
        return (functionName ?? string.Empty).Trim() + "\n" + NormalizeArguments(arguments);
    }

    internal static string NormalizeArguments(string arguments)
    {
        if (string.IsNullOrWhiteSpace(arguments))
        {
            return string.Empty;
        }

        // Re-serialising through JToken collapses whitespace differences. Unparseable arguments are
        // compared as raw text (trimmed).
        try
        {
            // Formatting.None removes whitespace only; property order is kept, so {"a":1,"b":2}
            // and {"b":2,"a":1} give different signatures.
            return JToken.Parse(arguments).ToString(Formatting.None);
        }
        catch (JsonException)
        {
            // Text that is not JSON is still compared, so malformed repeats are caught too.
            return arguments.Trim();
        }
    }
}
