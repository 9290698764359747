namespace Ixrovik;

public partial class EditorController
{
    /// <summary>
    /// Raised when an export's output passes the configured size limit; the export then answers
    /// with the size it reached.
    /// </summary>
    private sealed class SizeLimitExceededException : Exception
    {
    }
}
