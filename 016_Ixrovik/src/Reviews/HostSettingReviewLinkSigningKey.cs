/*
 * Reads the review-link signing key from one host setting on every Get call, using the injected
 * settings or else HostSettings.Current; a null or whitespace-only value becomes null.
 */
using Ixrovik.Hosting;
using Ixrovik.Security;

namespace Ixrovik.Reviews;

public sealed class HostSettingReviewLinkSigningKey : IReviewLinkSigningKey
{
    public const string SettingName = "Ixrovik.ReviewUnlockSecret";

    private readonly IHostSettings _settings;

    public HostSettingReviewLinkSigningKey(IHostSettings settings = null)
    {
        _settings = settings;
    }

    public string Get()
    {
        IHostSettings settings = _settings ?? HostSettings.Current;
        string value = settings.GetSetting(SettingName);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
