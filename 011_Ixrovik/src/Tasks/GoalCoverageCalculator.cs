/*
 * Counts status strings case-insensitively into a Result. "Skipped" is counted on its own and kept
 * out of Total; every other entry, including null or unknown text, adds to Total and to one of
 * Done, InProgress, Failed or Pending.
 */
namespace Ixrovik.Tasks;

public static class GoalCoverageCalculator
{
    public static Result Calculate(IEnumerable<string> statuses)
    {
        var result = new Result();
        // A null sequence yields all-zero counts. Example: ["done", "Skipped", null] gives Total
        // 2, Done 1, Pending 1, Skipped 1.
        if (statuses == null)
        {
            return result;
        }

        foreach (var status in statuses)
        {
            if (string.Equals(status, "Skipped", StringComparison.OrdinalIgnoreCase))
            {
                result.Skipped++;
                continue;
            }

            result.Total++;
            if (string.Equals(status, "Done", StringComparison.OrdinalIgnoreCase)) result.Done++;
            else if (string.Equals(status, "InProgress", StringComparison.OrdinalIgnoreCase)) result.InProgress++;
            else if (string.Equals(status, "Failed", StringComparison.OrdinalIgnoreCase)) result.Failed++;
            else result.Pending++;
        }

        return result;
    }

    public sealed class Result
    {
        public int Total { get; set; }
        public int Done { get; set; }
        public int InProgress { get; set; }
        public int Failed { get; set; }
        public int Pending { get; set; }
        public int Skipped { get; set; }
    }
}
