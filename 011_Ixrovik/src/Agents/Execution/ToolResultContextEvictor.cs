using Ixrovik.Ai.Clients;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Keeps a stale oversized tool output from inflating every subsequent prompt.
/// Stale results over the threshold are evicted from the middle: the head
/// and tail stay readable, the cut is marked, and the model is told the result can be re-fetched.
/// Never touches the current run or small results — recent results keep full fidelity.
/// </summary>
public static class ToolResultContextEvictor
{
    /// <summary>
    /// Only results strictly longer than this are evictable; with 3072 head and 1024 tail kept, at
    /// least 4097 characters are cut from any evicted result.
    /// </summary>
    public const int ThresholdCharacters = 8192;
    /// <summary>
    /// Characters kept from the start and end of an evicted result.
    /// </summary>
    public const int HeadCharacters = 3072;
    public const int TailCharacters = 1024;
    /// <summary>
    /// Stale-result tokens are spared while the prompt stays at or under this share of the context window.
    /// </summary>
    public const double PressureFraction = 0.5;
    /// <summary>Fallback window when the provider does not report one.</summary>
    public const int DefaultContextWindowTokens = 65536;
    /// <summary>
    /// Rough estimate used only to credit back tokens saved; e.g. 20000 characters shrunk to about
    /// 4200 frees ceil(15800 / 4) = 3950 tokens.
    /// </summary>
    public const double CharsPerToken = 4.0;

    /// <summary>
    /// A missing or non-positive window falls back to the default: null gives 65536 * 0.5 = 32768
    /// tokens; 200000 gives 100000.
    /// </summary>
    public static int BudgetTokens(int? contextWindowTokens) =>
        (int)((contextWindowTokens is > 0 ? contextWindowTokens.Value : DefaultContextWindowTokens) * PressureFraction);

    /// <returns>The number of stale tool results evicted.</returns>
    public static int EvictStaleLargeToolResults(
        IList<ChatMessage> messages,
        int estimatedPromptTokens,
        int budgetTokens)
    {
        // At or under budget nothing is touched, so stale results keep full text until pressure
        // actually builds.
        if (messages == null || estimatedPromptTokens <= budgetTokens)
        {
            return 0;
        }

        var evicted = 0;
        var remainingTokens = estimatedPromptTokens;

        foreach (var message in messages)
        {
            // Messages are walked oldest first and eviction stops as soon as the estimate drops to
            // budget, so later stale results are kept whole.
            if (remainingTokens <= budgetTokens)
            {
                break;
            }

            if (!TryGetEvictableContent(message, out var content))
            {
                continue;
            }

            var removed = content.Length - HeadCharacters - TailCharacters;
            var marker = $"\n[context-evicted {removed} of {content.Length} characters of stale tool output; re-run the tool if needed]\n";
            // The threshold guarantees content is longer than head plus tail, so both Substring
            // calls stay in range and never overlap.
            var evictedContent = content.Substring(0, HeadCharacters) + marker + content.Substring(content.Length - TailCharacters, TailCharacters);
            message.Content = evictedContent;
            remainingTokens -= (int)Math.Ceiling((content.Length - evictedContent.Length) / CharsPerToken);
            evicted++;
        }

        return evicted;
    }

    private static bool TryGetEvictableContent(ChatMessage message, out string content)
    {
        content = null;

        // Only tool-role messages from earlier runs are eligible; the current run is never
        // shortened.
        if (message is not { IsOldRun: true }
            || !string.Equals(message.Role, "tool", StringComparison.OrdinalIgnoreCase)
            || message.Content is not string text
            || text.Length <= ThresholdCharacters)
        {
            return false;
        }

        content = text;
        return true;
    }
}
