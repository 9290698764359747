/*
 * Marks messages from earlier runs as old and clears their reasoning, unless stripping is
 * disabled.
 */
using Ixrovik.Ai.Clients;

namespace Ixrovik.Agents;

public static class ReasoningReplayPolicy
{
    public static void Apply(
        IList<ChatMessage>? messages,
        bool hasCurrentUserMessage,
        bool disableReplayReasoningStrip)
    {
        if (messages is null)
            return;

        // With a current user message, every existing message is old. Otherwise the last user-role
        // message starts the current run, and if there is none all messages are old. Example:
        // roles user, assistant, user, assistant give a start of 2.
        var currentRunStart = messages.Count;
        if (!hasCurrentUserMessage)
        {
            for (var index = messages.Count - 1; index >= 0; index--)
            {
                if (!string.Equals(messages[index]?.Role, "user", StringComparison.OrdinalIgnoreCase))
                    continue;

                currentRunStart = index;
                break;
            }
        }

        for (var index = 0; index < messages.Count; index++)
        {
            var message = messages[index];
            if (message is null)
                continue;

            // Set on every pass, so messages in the current run are reset to not old.
            message.IsOldRun = index < currentRunStart;
            if (message.IsOldRun && !disableReplayReasoningStrip)
                message.ReasoningDetails = null;
        }
    }
}
