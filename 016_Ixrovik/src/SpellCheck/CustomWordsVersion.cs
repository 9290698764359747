/*
 * Identifies a state of the custom-word list by its newest update ticks and its word count. Token
 * joins the two using invariant culture; for example, ticks 500 and count 3 give "500-3".
 */
using System.Globalization;

namespace Ixrovik.SpellCheck;

public sealed class CustomWordsVersion
{
    public CustomWordsVersion(long maxUpdatedTicks, int count)
    {
        MaxUpdatedTicks = maxUpdatedTicks;
        Count = count;
    }

    public long MaxUpdatedTicks { get; }
    public int Count { get; }
    public string Token => $"{MaxUpdatedTicks.ToString(CultureInfo.InvariantCulture)}-{Count.ToString(CultureInfo.InvariantCulture)}";
    public static CustomWordsVersion Empty { get; } = new(0, 0);
}
