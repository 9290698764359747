namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// One content item a tool call's arguments name: the reference as written (an id or a path)
    /// and the store named beside it, if any.
    /// </summary>
    public sealed class AutoTargetCandidate
    {
        public AutoTargetCandidate(string store, string reference)
        {
            Store = store;
            Reference = reference;
        }

        public string Store { get; }

        public string Reference { get; }
    }
}
