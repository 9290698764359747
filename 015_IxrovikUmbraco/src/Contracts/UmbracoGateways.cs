using Ixrovik.Umbraco.Management;
using Ixrovik.Umbraco.PackageApi;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>The two clients the provider speaks through, gathered into one value: the management API and the package API.</summary>
public sealed record UmbracoGateways(
    UmbracoManagementGateway Management,
    UmbracoPackageGateway Package)
{
}
