namespace Ixrovik.Settings;

/// <summary>
/// Free-text search over a <see cref="ManualCatalog"/>. Every word of the query must occur, ignoring
/// case, in the section's title, summary or content; a word in the title weighs more than one in
/// the summary, which weighs more than one in the content.
/// </summary>
public static class ManualSearch
{
    private const int TitleWeight = 3;
    private const int SummaryWeight = 2;
    private const int ContentWeight = 1;

    /// <summary>
    /// Matching sections, best first and then in tree order, at most <paramref name="maxResults"/>.
    /// A blank query or a non-positive limit finds nothing.
    /// </summary>
    public static IReadOnlyList<ManualSearchHit> Rank(ManualCatalog catalog, string? query, int maxResults)
    {
        if (catalog == null) throw new ArgumentNullException(nameof(catalog));

        var words = (query ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (words.Count == 0 || maxResults <= 0)
        {
            return new List<ManualSearchHit>();
        }

        return catalog.Sections
            .Where(section => section.Id.HasValue)
            .GroupBy(section => section.Id!.Value)
            .Select(group => group.First())
            .Select(section => (Section: section, Score: Score(section, words)))
            .Where(match => match.Score > 0)
            .OrderByDescending(match => match.Score)
            .ThenBy(match => catalog.PreorderIndexOf(match.Section.Id!.Value))
            .Take(maxResults)
            .Select(match => new ManualSearchHit
            {
                Id = match.Section.Id!.Value,
                Title = ManualCatalog.TitleOf(match.Section),
                Summary = match.Section.Summary,
                Breadcrumb = catalog.Breadcrumb(match.Section.Id.Value)
            })
            .ToList();
    }

    /// <summary>Zero when any word occurs nowhere in the section.</summary>
    private static int Score(ManualSectionConfig section, IReadOnlyList<string> words)
    {
        var total = 0;
        foreach (var word in words)
        {
            var score = (Contains(ManualCatalog.TitleOf(section), word) ? TitleWeight : 0)
                        + (Contains(section.Summary, word) ? SummaryWeight : 0)
                        + (Contains(section.Content, word) ? ContentWeight : 0);
            if (score == 0)
            {
                return 0;
            }

            total += score;
        }

        return total;
    }

    private static bool Contains(string? text, string word)
        => text != null && text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
}
