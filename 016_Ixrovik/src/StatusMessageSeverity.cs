/*
 * Lowercase string constants naming the three status message severity levels.
 */
namespace Ixrovik
{
    public static class StatusMessageSeverity
    {
        public const string Info = "info";
        public const string Warning = "warning";
        public const string Error = "error";
    }
}
