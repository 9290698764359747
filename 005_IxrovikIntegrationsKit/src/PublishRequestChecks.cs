using Ixrovik.Content.Contracts;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// The request checks every cms's publish surfaces make alike: whether a request names a
/// coordinate this mount can publish, and the refusal for unsupported requests.
/// </summary>
public static class PublishRequestChecks
{
    /// <summary>
    /// Why this mount cannot publish the request, worded with the cms's noun
    /// <paramref name="cms"/>, its publish verb <paramref name="verb"/> and the closing
    /// clause <paramref name="nothing"/> — or <c>null</c> when it can: the reference
    /// belongs to <paramref name="storeId"/>, the target equals <paramref name="site"/>,
    /// and the reference names a locale that <paramref name="declaresLocale"/> accepts.
    /// </summary>
    public static MutationOutcome.Rejected? Refusal(
        string storeId,
        string cms,
        ContentPublishTarget site,
        ContentRef reference,
        ContentPublishTarget target,
        string verb,
        string nothing,
        Func<string, bool> declaresLocale)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(site);
        ArgumentNullException.ThrowIfNull(declaresLocale);
        // Checks run in order store, target, locale, so a request failing several is refused with
        // the first reason only.
        return !StringComparer.Ordinal.Equals(reference.StoreId, storeId)
            ? Applicability($"This coordinate does not belong to this {cms} mount. {nothing}")
            : !site.Equals(target)
            ? Applicability($"'{target.Key}' is not a publishing target of this {cms} mount. {nothing}")
            : !ContentRefGate.NamesLocale(reference) || !declaresLocale(reference.Locale)
            ? Applicability($"Name one of this {cms} site's languages to {verb}. {nothing}")
            : null;
    }

    /// <summary>
    /// An unsupported rejection with the given reason.
    /// </summary>
    public static Task<MutationOutcome> Unsupported(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return Task.FromResult<MutationOutcome>(new MutationOutcome.Rejected(
            MutationOutcome.RejectionKind.Applicability, reason));
    }

    private static MutationOutcome.Rejected Applicability(string message) =>
        new(MutationOutcome.RejectionKind.Applicability, message);
}
