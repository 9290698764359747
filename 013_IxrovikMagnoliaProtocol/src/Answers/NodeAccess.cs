/*
 * Immutable record of a node's write, remove and publish permissions.
 */
namespace Ixrovik.Magnolia.Protocol.Answers;

public sealed record NodeAccess(bool Write, bool Remove, PublishAccess Publish);
