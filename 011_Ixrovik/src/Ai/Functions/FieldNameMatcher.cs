/*
 * Maps a requested field name onto one of the available names: first by a case-insensitive exact
 * match, then by comparing forms reduced to upper-cased letters and digits. It returns null when
 * that second pass finds no name or more than one distinct name.
 */
namespace Ixrovik.Ai.Functions;

/// <summary>Resolves one current contract field name without guessing between lookalikes.</summary>
public static class FieldNameMatcher
{
    public static string? ResolveUnique(
        string requestedName,
        IEnumerable<string> availableNames)
    {
        if (string.IsNullOrWhiteSpace(requestedName)
            || availableNames == null)
        {
            return null;
        }

        var available = availableNames.Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
        string? exact = available.FirstOrDefault(name => string.Equals(name, requestedName, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
        {
            return exact;
        }

        string normalizedRequest = Normalize(requestedName);
        // A request made only of punctuation or spaces normalizes to an empty string, and it is
        // refused here so it cannot pair with available names that also reduce to nothing.
        if (normalizedRequest.Length == 0)
        {
            return null;
        }

        // Two results are enough to tell one match from several. Names that differ only in case
        // count once. For example, "FirstName" and "First Name" both normalize to FIRSTNAME,
        // giving two distinct matches and so null.
        List<string> matches = available
            .Where(name => string.Equals(Normalize(name), normalizedRequest, StringComparison.Ordinal))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .ToList();
        return matches.Count == 1 ? matches[0] : null;
    }

    private static string Normalize(string value)
    {
        return new string(value
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
    }
}
