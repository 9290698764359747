/*
 * Turns the writer of a task comment into stored attribution fields: ForUser or ForAgent builds a
 * TaskCommentAuthor, Resolve maps it to a TaskCommentAttributionResult, and
 * ResolveMentionExcludedUser picks whose mention notification is skipped. An agent comment keeps
 * the acting user's name in Author and adds the agent's ID and name.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Tasks;

/// <summary>Actor information needed to attribute a task comment.</summary>
public sealed class TaskCommentAuthor
{
    public const string UserActorType = "User";
    public const string AgentActorType = "Agent";

    public string ActorType { get; set; }
    public string UserName { get; set; }
    public string UserDisplayName { get; set; }
    public IEnumerable<string> RoleNames { get; set; }
    public Guid? AgentId { get; set; }
    public string AgentDisplayName { get; set; }

    public static TaskCommentAuthor ForUser(string userName, string userDisplayName, IEnumerable<string> roleNames)
    {
        return new TaskCommentAuthor { ActorType = UserActorType, UserName = userName, UserDisplayName = userDisplayName, RoleNames = roleNames };
    }

    public static TaskCommentAuthor ForAgent(
        Guid? agentId,
        string agentProfileName,
        string agentName,
        string userName,
        string userDisplayName,
        IEnumerable<string> roleNames)
    {
        // A missing or empty agent ID turns this into a plain user comment, and the agent names
        // are dropped.
        if (!agentId.HasValue || agentId.Value == Guid.Empty) return ForUser(userName, userDisplayName, roleNames);

        // The agent display name prefers the profile name over the agent name, trimmed.
        return new TaskCommentAuthor
        {
            ActorType = AgentActorType,
            UserName = userName,
            UserDisplayName = userDisplayName,
            RoleNames = roleNames,
            AgentId = agentId,
            AgentDisplayName = TaskCommentAttribution.FirstNonBlank(agentProfileName, agentName)
        };
    }
}

/// <summary>Resolved comment attribution fields.</summary>
public sealed class TaskCommentAttributionResult
{
    public string Author { get; set; }
    public string AuthorType { get; set; }
    public Guid? AuthorAgentId { get; set; }
    public string AuthorDisplayName { get; set; }
}

/// <summary>Rules for human and agent-authored task comment attribution.</summary>
public static class TaskCommentAttribution
{
    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed; example: (null, "  ", " Bot
    /// ") gives "Bot". A null array or no such value gives null.
    /// </summary>
    public static string FirstNonBlank(params string[] values)
    {
        if (values == null) return null;
        foreach (string value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return null;
    }

    /// <summary>
    /// Trims and ignores case, so " agent " counts as an agent type.
    /// </summary>
    public static bool IsAgentType(string authorType)
    {
        return !string.IsNullOrWhiteSpace(authorType)
            && string.Equals(authorType.Trim(), TaskCommentAuthor.AgentActorType, StringComparison.OrdinalIgnoreCase);
    }

    public static TaskCommentAttributionResult Resolve(TaskCommentAuthor author)
    {
        if (author == null) throw new ArgumentNullException(nameof(author));

        // Both an Agent type and an agent ID are needed; either one alone resolves as a User
        // comment with no agent ID.
        bool isAgent = IsAgentType(author.ActorType) && author.AgentId.HasValue;
        // For agents the display name falls back to the user's display name when the agent name is
        // blank.
        return new TaskCommentAttributionResult
        {
            Author = author.UserName,
            AuthorType = isAgent ? TaskCommentAuthor.AgentActorType : TaskCommentAuthor.UserActorType,
            AuthorAgentId = isAgent ? author.AgentId : null,
            AuthorDisplayName = isAgent
                ? FirstNonBlank(author.AgentDisplayName, author.UserDisplayName)
                : FirstNonBlank(author.UserDisplayName)
        };
    }

    /// <summary>
    /// Agent authors exclude no user from mention notifications;
    /// human authors exclude their own account.
    /// </summary>
    public static string ResolveMentionExcludedUser(string authorType, string authorUserName)
    {
        // A null result means no user is excluded.
        return IsAgentType(authorType) ? null : authorUserName;
    }
}
