using Ixrovik.Hosting;

namespace Ixrovik.Settings;

/// <summary>The installation's review invitation sender, kept in the host settings.</summary>
public static class ReviewInvitationSenderSetting
{
    public const string HostSettingName = "Ixrovik.Reviews.InvitationFromEmailAddress";

    /// <summary>The host's sender, trimmed; null when none is set.</summary>
    public static string? Read(IHostSettings hostSettings)
    {
        // Whitespace-only counts as no sender, so a blank host setting still lets the shipped
        // sender apply.
        var value = hostSettings.GetSetting(HostSettingName);
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }

        return null;
    }

    /// <summary>The sender the review page names, or else the host's.</summary>
    public static string? Effective(string pageSender, IHostSettings hostSettings)
    {
        // The page's sender wins whenever it has any non-space text; the host's is only a
        // fallback.
        if (!string.IsNullOrWhiteSpace(pageSender))
        {
            return pageSender.Trim();
        }

        return Read(hostSettings);
    }
}
