using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Validation;

/// <summary>
/// Runs one item version through its content store's own validation face and reads the answer.
/// </summary>
public static class ContractValidation
{
    /// <summary>
    /// The store's validation answer for the item version, or null when the store is unknown.
    /// A store without a validation face answers <see cref="ContentValidationAnswer.NotServed"/>.
    /// </summary>
    /// <param name="stores">The store registry; null reads the registry the contract reads use.</param>
    /// <param name="version">The persisted version; null or 0 asks for the current version.</param>
    public static async Task<ContentValidationAnswer> RunAsync(IContentStores stores, string storeId, Guid itemId,
        string locale, int? version, ContentValidationMoment moment, CancellationToken cancellationToken = default)
    {
        var backend = (stores ?? ContractPublishReads.Stores)?.Resolve(storeId);
        if (backend == null)
            return null;
        var selector = version is > 0 ? backend.Editable.SelectorForPersistedVersion(version.Value) : VersionSelector.Current;
        var reference = new ContentRef(storeId, itemId, locale, selector);
        if (backend.Validation == null)
            return ContentValidationAnswer.NotServed(reference, moment);
        return await backend.Validation.ValidateAsync(reference, moment, null, cancellationToken);
    }

    /// <summary>The findings of the answer that are issues; none for a null answer.</summary>
    public static IEnumerable<ContentValidationFinding> IssuesOf(ContentValidationAnswer answer)
        => answer?.Issues ?? Enumerable.Empty<ContentValidationFinding>();

    /// <summary>The editor's validation level for a store's finding severity.</summary>
    public static ValidationLevel LevelOf(ContentFindingSeverity severity) => severity switch
    {
        ContentFindingSeverity.FatalError => ValidationLevel.Fatal,
        ContentFindingSeverity.CriticalError => ValidationLevel.Critical,
        ContentFindingSeverity.Error => ValidationLevel.Error,
        ContentFindingSeverity.Warning => ValidationLevel.Warning,
        _ => ValidationLevel.Suggestion
    };
}
