namespace Ixrovik.Settings;

/// <summary>
/// Chooses the home screen's quick actions: the defaults, with customized actions layered over them.
/// </summary>
public static class HomeQuickActionMerge
{
    /// <summary>
    /// Returns the quick actions the client's home screen should render: <paramref name="defaults"/>,
    /// each replaced by the action in <paramref name="customer"/> with the same title, plus the
    /// customer's other actions, ordered by sort order.
    /// </summary>
    public static List<HomeQuickActionConfig> Effective(
        IEnumerable<HomeQuickActionConfig> defaults,
        IEnumerable<HomeQuickActionConfig> customer)
    {
        // A copy, so replacing and appending below never changes the caller's collection.
        var effective = defaults.ToList();

        // A customized action replaces the default with the same title, ignoring case; one matching
        // no default is appended.
        foreach (var customized in customer)
        {
            // A customized action replaces the first default with the same title only; a null
            // title matches another null title.
            var matched = effective.FindIndex(action =>
                string.Equals(action.Title, customized.Title, StringComparison.OrdinalIgnoreCase));
            if (matched >= 0)
            {
                effective[matched] = customized;
            }
            else
            {
                effective.Add(customized);
            }
        }

        // OrderBy is stable, so actions with equal sort orders keep their default-then-appended
        // order.
        return effective.OrderBy(action => action.SortOrder).ToList();
    }
}
