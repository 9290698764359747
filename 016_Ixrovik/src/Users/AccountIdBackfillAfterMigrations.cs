using System;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.DependencyInjection;
using Ixrovik.Services;

namespace Ixrovik.Users;

/// <summary>
/// Fills the <c>*Id</c> columns once the schema exists.
/// </summary>
public static class AccountIdBackfillAfterMigrations
{
    /// <summary>
    /// Holds the error of the most recent background pass, or null once a background pass
    /// completes; the synchronous pass throws to the caller instead.
    /// </summary>
    public static Exception LastFailure { get; private set; }

    /// <summary>
    /// Synchronous pass over the columns written on every save, then a
    /// background pass over all columns.
    /// </summary>
    public static void Run()
    {
        IServiceProvider services = ServiceLocator.ServiceProvider;
        IDbConnectionFactory connections = services?.GetService(typeof(IDbConnectionFactory)) as IDbConnectionFactory;
        // Without a connection factory there is no database to fill, so the backfill is skipped
        // entirely.
        if (connections == null)
        {
            return;
        }

        IAccountIdDirectory directory = AccountIds.For(services.GetService(typeof(IContentSubjectResolver)) as IContentSubjectResolver);
        // Tells the backfill which identity space fills the id columns: names copied as ids, or
        // login subjects.
        string hostIdentity = directory is NameIsIdAccountDirectory ? "name" : "subject";

        // The columns written on every save are resolved synchronously; the rest
        // catch up in the background.
        new AccountIdBackfill(connections, directory) { HostIdentity = hostIdentity, Include = column => column.WritesId }.RunAsync().GetAwaiter().GetResult();

        // The background pass runs unawaited with no cancellation, so startup is not held up by
        // the columns no save writes.
        Task.Run(async () =>
        {
            try
            {
                await new AccountIdBackfill(connections, directory) { HostIdentity = hostIdentity }.RunAsync().ConfigureAwait(false);
                LastFailure = null;
            }
            catch (Exception failure)
            {
                LastFailure = failure;
            }
        }, CancellationToken.None);
    }
}
