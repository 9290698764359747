/*
 * Internal four-state job status enum with implicit values 0 to 3.
 */
namespace Ixrovik.Search
{
    internal enum JobStatus
    {
        Running,
        Completed,
        Failed,
        Cancelled
    }
}
