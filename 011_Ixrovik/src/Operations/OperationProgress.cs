namespace Ixrovik.Operations
{
    /// <summary>
    /// One progress report of a long-running operation.
    /// </summary>
    public class OperationProgress
    {
        /// <summary>
        /// Read by the executor as 0 to 100; multiples of ten and 100 trigger a store write.
        /// </summary>
        public int Percentage { get; set; }
        public string Message { get; set; }
        public int? CurrentItem { get; set; }
        public int? TotalItems { get; set; }
    }
}
