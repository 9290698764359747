using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.Http;

/// <summary>
/// Ожидаемая ревизия сущности и значение заголовка для неё.
/// </summary>
public sealed record UmbracoFence(Guid EntityKey, long ExpectedRevision)
{
    /// <summary>
    /// Header text built from the entity key and the revision the caller expects the entity to
    /// still have.
    /// </summary>
    internal string HeaderValue => IxrovikRevisionHeaders.Format(EntityKey, ExpectedRevision);
}
