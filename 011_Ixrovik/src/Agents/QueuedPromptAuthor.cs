/*
 * Decides which queued prompts belong to the account a run acts for, matching by author name.
 */
using Ixrovik.Models;

namespace Ixrovik.Agents;

internal static class QueuedPromptAuthor
{
    /// <summary>
    /// The author is the prompt's trimmed UserId, or the trimmed owner name when UserId is blank.
    /// </summary>
    public static string? Of(AgentPromptQueue prompt, string? ownerUserName)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        if (!string.IsNullOrWhiteSpace(prompt.UserId))
            return prompt.UserId.Trim();

        return ownerUserName?.Trim();
    }

    public static bool IsRunAccount(string? author, string? runUserName, string? ownerUserName)
    {
        // Compares trimmed and case-insensitively against the run user, or against the owner when
        // the run user is blank. Two null names count as equal.
        var expected = string.IsNullOrWhiteSpace(runUserName) ? ownerUserName : runUserName;
        return string.Equals(author?.Trim(), expected?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static AgentPromptQueue? NextFor(
        IEnumerable<AgentPromptQueue>? pending,
        string? runUserName,
        string? ownerUserName)
        => OwnFor(pending, runUserName, ownerUserName).FirstOrDefault();

    /// <summary>
    /// Keeps queue order and skips null entries. A null queue yields an empty list, so NextFor then
    /// returns null.
    /// </summary>
    public static IReadOnlyList<AgentPromptQueue> OwnFor(
        IEnumerable<AgentPromptQueue>? pending,
        string? runUserName,
        string? ownerUserName)
        => pending?
            .Where(prompt => prompt is not null && IsRunAccount(Of(prompt, ownerUserName), runUserName, ownerUserName))
            .ToList() ?? [];
}
