using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Contentful.Server.SignIn;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Ixrovik.Tests.ContentfulServer;

public class ContentfulLeadSignInTests
{
    private sealed class Scopes(ContentfulVaultTarget? target) : IActiveContentfulScopeResolver
    {
        public Task<IReadOnlyList<ContentfulVaultTarget>> ResolveAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<ContentfulVaultTarget>>([]);

        public Task<IReadOnlySet<string>> ConnectedScopesAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlySet<string>>(new HashSet<string>());

        public Task<ContentfulVaultTarget> TargetOfMountAsync(string mountKey, CancellationToken cancellationToken = default) =>
            Task.FromResult(mountKey == "site" ? target! : null!);
    }

    private static Task<bool> CanLeadAsync(bool app, IActiveContentfulScopeResolver? scopes, string mount = "site")
    {
        var services = new ServiceCollection();
        services.Configure<ContentfulSignInOptions>(options =>
        {
            options.ClientId = app ? "client" : null;
            options.ClientSecret = app ? "secret" : null;
        });
        if (scopes is not null)
        {
            services.AddSingleton(scopes);
        }

        var lead = new ContentfulLeadSignIn(services.BuildServiceProvider(), NullLogger<ContentfulLeadSignIn>.Instance);
        return lead.CanLeadAsync(mount, CancellationToken.None);
    }

    [Fact]
    public async Task ContentfulLeadsOnlyWithAnAppAndAMountBoundToAConnectedSpace()
    {
        var bound = new Scopes(new ContentfulVaultTarget("space", "master"));

        Assert.True(await CanLeadAsync(app: true, bound));
        Assert.False(await CanLeadAsync(app: false, bound));
        Assert.False(await CanLeadAsync(app: true, scopes: null));
        Assert.False(await CanLeadAsync(app: true, bound, mount: "other"));
    }
}
