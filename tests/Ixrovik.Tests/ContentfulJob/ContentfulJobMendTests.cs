using Ixrovik.Content.Contracts;
using Ixrovik.Contentful;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Contentful.Server;
using Ixrovik.Contentful.Server.Integration;
using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Providers;
using Ixrovik.Tests.ServerModules;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Ixrovik.Tests.ContentfulJob;

/// <summary>The rules the Contentful job on the booted program depends on.</summary>
public sealed class ContentfulJobMendTests
{
    [Fact]
    public void TheModuleComposesTheIntegrationAuthorizationTheSignInCallbackAsksFor()
    {
        var (services, _) = IntegrationModuleTests.Boot(new ContentfulIntegrationModule());

        Assert.Contains(services, d => d.ServiceType == typeof(IContentfulIntegrationAuthorization)
            && d.ImplementationType == typeof(ContentfulIntegrationAuthorization));
    }

    [Fact]
    public async Task AMountConnectedInTheEditorBindsItsChosenEnvironmentWithoutAServiceToken()
    {
        var connection = new ContentfulConnectionRecord("space-1", "staging", "key", "Key", "cda", "cpa", "oauth",
            1, 1, null, Guid.NewGuid(), DateTime.UtcNow, null);
        using var services = new ServiceCollection().BuildServiceProvider();

        var binding = await ContentfulStoreBinding.ResolveAsync(ContentfulMountProvider.CreateUiRequestedOptions(connection, services));

        Assert.Equal("contentful:space-1/staging", binding.StoreId);
        Assert.False(binding.RequiresActiveAliasValidation);
    }

    [Fact]
    public void AComposedMountDeclaresEachOperationOnce()
    {
        var declared = ContentfulContractBackend.CapabilitiesFor("contentful:space-1/master", new ContentCapabilitySet(true, []), composition: true);

        Assert.True(declared.Supports(ContentOperation.Read));
        Assert.True(declared.Supports(ContentOperation.CompositionPaste));
    }
}
