/*
 * Starts the server host with four integration modules and the command-line arguments, returning
 * its result as the exit code.
 */
using Ixrovik.Contentful.Server;
using Ixrovik.Magnolia.Server;
using Ixrovik.Server.Host;
using Ixrovik.Typo3.Server;
using Ixrovik.Umbraco.Server;

return await IxrovikHostBootstrap.RunAsync(
    args,
    null,
    [new ContentfulIntegrationModule(), new UmbracoIntegrationModule(), new Typo3IntegrationModule(), new MagnoliaIntegrationModule()],
    null
);
