/*
 * Declares turning a provider configuration item into its credentials.
 */
using Ixrovik.Operations;
using Sitecore.Configuration;
using Sitecore.Data.Items;
using System.Security.Cryptography;

namespace Ixrovik.Ai;

public interface IAiProviderSecretResolver
{
    AiProviderCredentials Resolve(Item providerItem);
}
