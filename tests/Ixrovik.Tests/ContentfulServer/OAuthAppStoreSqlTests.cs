using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Server.Security.OAuth;
using Ixrovik.Tests.Sql;
using Microsoft.AspNetCore.DataProtection;
using Xunit;

namespace Ixrovik.Tests.ContentfulServer;

[Collection("Sql")]
public sealed class OAuthAppStoreSqlTests
{
    private readonly SqlDatabaseFixture _db;

    public OAuthAppStoreSqlTests(SqlDatabaseFixture db) => _db = db;

    [Fact]
    public async Task SavesNameTheirRevisionAndARepeatedChangeIsNotSavedAgain()
    {
        var store = new OAuthAppStore("contentful-" + Guid.NewGuid().ToString("N")[..8], _db.ConnectionString,
            new EphemeralDataProtectionProvider().CreateProtector("test"));
        var admin = Guid.NewGuid();
        var first = Guid.NewGuid();

        var saved = await store.UpsertAsync("", " app-1 ", "secret-1", null, first, admin, CancellationToken.None);
        var repeated = await store.UpsertAsync("", "app-1", "secret-1", null, first, admin, CancellationToken.None);
        var stale = await Assert.ThrowsAsync<OAuthAppConflictException>(() =>
            store.UpsertAsync("", "app-2", "secret-2", null, Guid.NewGuid(), admin, CancellationToken.None));
        var changed = await store.UpsertAsync("", "app-2", "secret-2", 1, Guid.NewGuid(), admin, CancellationToken.None);
        var read = await store.GetAsync("", CancellationToken.None);

        Assert.Equal(("app-1", 1), (saved.ClientId, saved.Revision));
        Assert.Equal(1, repeated.Revision);
        Assert.Equal(1, stale.CurrentRevision);
        Assert.Equal(2, changed.Revision);
        Assert.Equal(("app-2", "secret-2", 2), (read!.ClientId, read.ClientSecret, read.Revision));
        Assert.Null(await store.GetAsync("other", CancellationToken.None));
    }
}
