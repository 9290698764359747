namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// The outcome of an operation: the <paramref name="Revisions"/> it produced and,
/// where present, the affected <paramref name="Uuid"/>, id map, export report,
/// owner, job id, changes, untouched items, files and created ids.
/// </summary>
public sealed record MutationAnswer(
    IReadOnlyList<MutationRevision> Revisions,
    string? Uuid = null,
    IReadOnlyDictionary<string, string>? IdMap = null,
    IReadOnlyList<MutationExport>? Export = null,
    MutationOwner? Owner = null,
    string? JobId = null,
    IReadOnlyList<RestoreChange>? Changes = null,
    IReadOnlyList<string>? Untouched = null,
    IReadOnlyDictionary<string, string>? Files = null,
    IReadOnlyDictionary<string, string>? Created = null)
{
    /// <summary>
    /// The write precondition for <paramref name="uuid"/>'s row in
    /// <paramref name="workspace"/> — its <see cref="MutationRevision.Token"/> in
    /// canonical form — or null when the answer reports no such row.
    /// </summary>
    public ItemToken? ItemTokenOf(string workspace, string uuid)
    {
        // Revisions can arrive null from a payload without that field, so an empty list stands in
        // and the lookup returns null instead of throwing.
        foreach (var revision in Revisions ?? [])
        {
            // Workspace names compare case-sensitively while ids ignore case, so an id sent in
            // another casing still finds its row.
            if (string.Equals(revision.Workspace, workspace, StringComparison.Ordinal)
                && string.Equals(revision.Uuid, uuid, StringComparison.OrdinalIgnoreCase)
                && ItemToken.TryParse(revision.Token, out var token))
            {
                // The first matching row wins; later duplicates for the same workspace and id are
                // ignored.
                return token;
            }
        }

        return null;
    }

    /// <summary>
    /// The write precondition for <paramref name="page"/>'s composition row in
    /// <paramref name="workspace"/> — its <see cref="MutationRevision.Token"/> in
    /// canonical form — or null when the answer reports no such row. The twin of
    /// <see cref="ItemTokenOf"/>.
    /// </summary>
    public CompositionToken? CompositionTokenOf(string workspace, string page)
    {
        foreach (var revision in Revisions ?? [])
        {
            // Same matching rules as ItemTokenOf, but the token must parse as a composition token,
            // so an item-token row for this page is passed over.
            if (string.Equals(revision.Workspace, workspace, StringComparison.Ordinal)
                && string.Equals(revision.Uuid, page, StringComparison.OrdinalIgnoreCase)
                && CompositionToken.TryParse(revision.Token, out var token))
            {
                return token;
            }
        }

        return null;
    }
}
