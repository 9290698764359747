namespace Ixrovik.Ai.Clients
{
    /// <summary>
    /// The answer of one System One evaluation call. StatusCode is 0 when no HTTP answer came.
    /// </summary>
    public class TypeSafeSystemOneResponse
    {
        public bool IsSuccess { get; set; }
        public int StatusCode { get; set; }
        public string Content { get; set; }
        public string Error { get; set; }
    }
}
