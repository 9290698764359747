namespace Ixrovik.Umbraco.Contracts;

/// <summary>States that an Umbraco store publishes, unpublishes and schedules items.</summary>
internal interface IUmbracoPublishingStatement
{
}
