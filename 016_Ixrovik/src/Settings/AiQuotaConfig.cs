namespace Ixrovik.Settings;

/// <summary>
/// A budget for AI spend, and the set of agent roles it constrains. Roles without a quota of their
/// own fall back to the config keyed <see cref="DefaultKey"/>. Every ceiling is a plain number, -1
/// meaning unbounded.
/// </summary>
public class AiQuotaConfig
{
    /// <summary>
    /// Key of the config the roles without a quota of their own fall back to.
    /// </summary>
    public const string DefaultKey = "Default";

    /// <summary>Database id of the quota.</summary>
    public SettingsId Id { get; set; }

    /// <summary>
    /// Label of the quota. <see cref="DefaultKey"/> names the config agents fall back to; the label is
    /// matched case-insensitively there.
    /// </summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Agent role keys this quota constrains.
    /// </summary>
    public List<string> Roles { get; set; } = new();

    /// <summary>
    /// Sort position in the quota list, lowest first.
    /// </summary>
    public int SortOrder { get; set; }

    /// <summary>
    /// Lifetime-cost ceiling in USD, -1 unbounded. A fresh config starts everything at -1.
    /// </summary>
    public decimal TotalCost { get; set; } = -1m;

    /// <summary>Daily cost ceiling in USD, -1 unbounded.</summary>
    public decimal DailyCost { get; set; } = -1m;

    /// <summary>Monthly cost ceiling in USD, -1 unbounded.</summary>
    public decimal MonthlyCost { get; set; } = -1m;

    /// <summary>Lifetime image ceiling, -1 unbounded.</summary>
    public long TotalImages { get; set; } = -1;

    /// <summary>Daily image ceiling, -1 unbounded.</summary>
    public long DailyImages { get; set; } = -1;

    /// <summary>Monthly image ceiling, -1 unbounded.</summary>
    public long MonthlyImages { get; set; } = -1;

    /// <summary>Whether this is the config every unmatched role falls back to.</summary>
    public bool IsDefault => string.Equals(Key, DefaultKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>Copies including the role list.</summary>
    public AiQuotaConfig Clone()
    {
        // MemberwiseClone alone would leave the copy sharing the Roles list, so editing one
        // config's roles would change the other's.
        var copy = (AiQuotaConfig)MemberwiseClone();
        // Copying the role strings is enough: strings are immutable and every ceiling is a value
        // type.
        copy.Roles = new List<string>(Roles);
        return copy;
    }
}
