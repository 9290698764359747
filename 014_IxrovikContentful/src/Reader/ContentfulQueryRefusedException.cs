namespace Ixrovik.Contentful.Reader;

/// <summary>
///     A query the reader refused to make — because it's unscoped, or for a language the
///     connection wasn't granted. This is the other half of the scoping argument: the Policy
///     Gateway stamps a read <c>CONTENTFUL_NOT_LIVE</c> unless its text says which space and
///     content types it covers, but a gateway is only an argument as long as the client that
///     would make the call can't be handed a query that isn't one — so the refusal has to happen
///     here, before anything reaches the network.
/// </summary>
/// <remarks>
///     Thrown, not answered with an item-fault: a refused query is a constructing mistake, and
///     quietly returning "no items" would make an empty result and a refused read look the same.
/// </remarks>
public sealed class ContentfulQueryRefusedException : InvalidOperationException
{
    /// <summary>
    /// The message is the only payload, so it has to say why the query was refused.
    /// </summary>
    public ContentfulQueryRefusedException(string message) : base(message)
    {
    }
}
