namespace Ixrovik.Typo3.Protocol.Answers
{
    /// <summary>One change-feed entry.</summary>
    public sealed record ChangeEntry(
        long Seq,
        string Event,
        long Rec,
        long Ord,
        string Table,
        long Uid,
        string Action,
        string Source,
        long At,
        string? Mutation = null,
        long? User = null
    )
    {
        /// <summary>
        /// Source value for entries the connector itself produced. Matching is an exact,
        /// case-sensitive string compare, so any other casing counts as a different source.
        /// </summary>
        public const string ConnectorSource = "connector";

        // created | deleted | moved | restored are the structural determinants;
        // every other Action — including updated — is non-structural.
        public bool Structural => Action
            is "created" or "deleted" or "moved" or "restored";
    }
}
