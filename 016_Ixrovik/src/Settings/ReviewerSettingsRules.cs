using System.Net.Mail;

namespace Ixrovik.Settings;

/// <summary>
/// The rules a reviewer group or mapping must meet before it is stored. A broken rule is reported as
/// a <see cref="ReviewerSettingsRefusedException"/> with a stable code.
/// </summary>
public static class ReviewerSettingsRules
{
    /// <summary>
    /// A trimmed copy of <paramref name="group"/>: the name is required unless the group is the
    /// default one; reviewers with neither name nor email are dropped, every other reviewer needs an
    /// email address, and an address appears once (ignoring case); repeated agent profiles collapse.
    /// </summary>
    public static ReviewerGroupConfig Normalize(ReviewerGroupConfig group, bool isDefault)
    {
        if (group == null) throw new ArgumentNullException(nameof(group));

        var key = (group.Key ?? string.Empty).Trim();
        if (!isDefault && key.Length == 0)
        {
            throw Refuse("group-name-required", "Give the group a name.");
        }

        var reviewers = new List<ReviewerConfig>();
        var emails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var reviewer in group.Reviewers ?? new List<ReviewerConfig>())
        {
            var name = (reviewer?.Name ?? string.Empty).Trim();
            var email = (reviewer?.Email ?? string.Empty).Trim();
            if (name.Length == 0 && email.Length == 0)
            {
                continue;
            }

            if (!IsEmailAddress(email))
            {
                throw Refuse("reviewer-email-invalid", "\"" + email + "\" is not an email address.");
            }

            if (!emails.Add(email))
            {
                throw Refuse("reviewer-email-duplicate", "\"" + email + "\" is listed twice.");
            }

            reviewers.Add(new ReviewerConfig { Id = reviewer!.Id, Name = name, Email = email });
        }

        return new ReviewerGroupConfig
        {
            Id = group.Id,
            Key = key,
            IsDefault = isDefault,
            Reviewers = reviewers,
            ReviewAgentProfileIds = (group.ReviewAgentProfileIds ?? new List<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList(),
        };
    }

    /// <summary>Refuses a name that another group (any id but <paramref name="selfId"/>) already has, ignoring case.</summary>
    public static void EnsureUniqueName(IEnumerable<ReviewerGroupConfig> groups, string key, Guid selfId)
    {
        if ((groups ?? Enumerable.Empty<ReviewerGroupConfig>()).Any(group => group != null
                && group.Id.Value != selfId
                && string.Equals(group.Key, key, StringComparison.OrdinalIgnoreCase)))
        {
            throw Refuse("group-name-taken", "There is already a group named \"" + key + "\".");
        }
    }

    /// <summary>
    /// A trimmed copy of <paramref name="mapping"/>; refused when the store is blank or when one of
    /// <paramref name="existing"/> already maps the same item of the same store.
    /// </summary>
    public static ReviewerMappingConfig NormalizeMapping(ReviewerMappingConfig mapping, IEnumerable<ReviewerMappingConfig> existing)
    {
        if (mapping == null) throw new ArgumentNullException(nameof(mapping));

        var store = (mapping.TargetStore ?? string.Empty).Trim();
        if (store.Length == 0)
        {
            throw Refuse("mapping-store-required", "Say which content store the item is in.");
        }

        if ((existing ?? Enumerable.Empty<ReviewerMappingConfig>()).Any(other => other != null
                && other.TargetSubtreeId == mapping.TargetSubtreeId
                && string.Equals(other.TargetStore, store, StringComparison.Ordinal)))
        {
            throw Refuse("mapping-exists", "This item is already in a group.");
        }

        return new ReviewerMappingConfig
        {
            Id = mapping.Id,
            TargetStore = store,
            TargetSubtreeId = mapping.TargetSubtreeId,
            ReviewerGroupId = mapping.ReviewerGroupId,
        };
    }

    /// <summary>True for a single plain address such as "ana@example.com", without a display name.</summary>
    public static bool IsEmailAddress(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
               && MailAddress.TryCreate(value, out var address)
               && string.Equals(address.Address, value, StringComparison.Ordinal);
    }

    public static ReviewerSettingsRefusedException Refuse(string code, string message) => new(code, message);
}
