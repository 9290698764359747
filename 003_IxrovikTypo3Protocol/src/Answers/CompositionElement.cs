namespace Ixrovik.Typo3.Protocol.Answers
{
    /// <summary>One element placed in a composition slot.</summary>
    public sealed record CompositionElement(
        string Table,
        long Uid,
        string Guid,
        string Type,
        int Language
    );
}
