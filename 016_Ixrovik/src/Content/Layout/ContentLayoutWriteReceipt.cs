namespace Ixrovik.Content.Layout
{
    /// <summary>Result of a persisted layout write.</summary>
    public sealed class ContentLayoutWriteReceipt
    {
        /// <summary>
        /// The revision is taken as given; unlike the other receipts, it is not checked for null or
        /// blank.
        /// </summary>
        public ContentLayoutWriteReceipt(string revision)
        {
            Revision = revision;
        }

        public string Revision { get; }
    }
}
