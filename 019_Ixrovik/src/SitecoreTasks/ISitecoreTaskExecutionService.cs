/*
 * Starts a Sitecore task execution and reads its snapshot by execution id.
 */
using System.Threading.Tasks;

namespace Ixrovik.SitecoreTasks
{
    public interface ISitecoreTaskExecutionService
    {
        /// <summary>
        /// beforeStart is optional; it takes a string and returns a Task.
        /// </summary>
        Task<SitecoreTaskExecutionSnapshot> StartAsync(string taskIdOrPath, string databaseName, string initiatedByUser, System.Func<string, Task> beforeStart = null);
        SitecoreTaskExecutionSnapshot GetStatus(string executionId);
    }
}
