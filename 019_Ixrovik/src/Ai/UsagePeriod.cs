using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Templates;
using Sitecore.Sites;

namespace Ixrovik.Ai;

/// <summary>
/// Determines the accounting period used when tracking usage like cost.
/// Daily maps to the current UTC day, Monthly to the current UTC month, and Lifetime
/// to a single bucket that never resets.
/// </summary>
public enum UsagePeriod
{
    /// <summary>
    /// Lifetime is 0, so a default-initialised UsagePeriod is the bucket that never resets.
    /// </summary>
    Lifetime = 0,
    Daily = 1,
    Monthly = 2
}
