using System.Text.RegularExpressions;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Extracts and removes the <c>prune &lt;toolCallId&gt;</c> lines in an agent's final message.
/// The lines are stripped from the stored content and each referenced id is handed on to be pruned.
/// </summary>
public static class ToolCallPruneCommands
{
    /// <summary>
    /// Anchored per line by Multiline, so "prune" must be the only word before the id on its line;
    /// a mention inside prose never matches.
    /// </summary>
    private static readonly Regex CommandLine = new(
        @"^\s*prune\s+(\S+)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>The ids the final message asks to be pruned, in order of appearance (may repeat).</summary>
    public static IReadOnlyList<string> ParseReferences(string content)
    {
        // Returned even for empty input so callers can always count and iterate without a null
        // check.
        var references = new List<string>();
        if (string.IsNullOrEmpty(content))
        {
            return references;
        }

        foreach (Match match in CommandLine.Matches(content))
        {
            // The capture is \S+ and already holds no whitespace; duplicates are kept, so one id
            // named twice is resolved and pruned twice.
            references.Add(match.Groups[1].Value.Trim());
        }

        return references;
    }

    /// <summary>
    /// Unlike CommandLine this also swallows the line's own break, so removing a command leaves no
    /// blank line behind.
    /// </summary>
    private static readonly Regex CommandLineWithBreak = new(
        @"^\s*prune\s+\S+\s*(?:\r?\n|$)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>
    /// The final message with its <c>prune</c> command lines removed, along with any line break each
    /// one owned, and trailing whitespace trimmed.
    /// </summary>
    public static string Strip(string content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return content;
        }

        // TrimEnd clears whitespace left when the commands were the last lines of the message.
        return CommandLineWithBreak.Replace(content, string.Empty).TrimEnd();
    }

    /// <summary>
    /// Runs every <c>prune</c> line in <paramref name="content"/> through <paramref name="resolveToolCallId"/>
    /// and <paramref name="pruneToolCall"/>. The two delegates keep this rulebook testable without the
    /// server's database, gateway, or cache wiring.
    /// </summary>
    public static async Task<PruneCommandResult> ApplyAsync(
        string content,
        Func<string, Task<string>> resolveToolCallId,
        Func<string, Task<bool>> pruneToolCall)
    {
        var result = new PruneCommandResult();
        var references = ParseReferences(content);
        // Counts raw references, duplicates included, so it can exceed the combined size of the
        // outcome collections.
        result.CommandCount = references.Count;

        foreach (var reference in references)
        {
            try
            {
                // An empty or null id means the reference names no known tool call; it is recorded
                // and skipped, not treated as an error.
                var toolCallId = await resolveToolCallId(reference);
                if (string.IsNullOrEmpty(toolCallId))
                {
                    result.Unresolved.Add(reference);
                    continue;
                }

                if (await pruneToolCall(toolCallId))
                {
                    result.Pruned.Add(toolCallId);
                }
                else
                {
                    result.Failed.Add(toolCallId);
                }
            }
            catch (Exception ex)
            {
                // A throwing delegate is recorded against the raw reference and the loop carries
                // on, so one bad command never stops the rest.
                result.Errors.Add(new KeyValuePair<string, Exception>(reference, ex));
            }
        }

        return result;
    }
}

/// <summary>Outcome of running a final message's <c>prune</c> commands through the runtime.</summary>
public sealed class PruneCommandResult
{
    public int CommandCount { get; internal set; }

    /// <summary>Tool call ids actually evicted this time.</summary>
    public HashSet<string> Pruned { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Raw references as written, since they never mapped to an id.
    /// </summary>
    public List<string> Unresolved { get; } = [];
    /// <summary>
    /// Resolved ids whose prune delegate returned false.
    /// </summary>
    public List<string> Failed { get; } = [];
    public List<KeyValuePair<string, Exception>> Errors { get; } = [];
}
