/*
 * Holds the data passed in and out of a single-component delete: an expectation that fences one
 * component id at an exact coordinate and revision, and an acknowledgement that pairs that id with
 * its conditional delete receipt. Both constructors reject blank ids and null references. A blank
 * revision raises ContentRevisionRequiredException instead of an argument error.
 */
using Ixrovik.Content;

namespace Ixrovik.ComponentProviders;

/// <summary>
/// Exact one-component delete fence: a component id, its exact coordinate and the expected revision.
/// </summary>
public sealed class ComponentDatasourceDeleteExpectation
{
    /// <summary>
    /// A blank revision is rejected so that no delete can run without a concurrency fence.
    /// </summary>
    public ComponentDatasourceDeleteExpectation(string componentId, ContentEditCoordinate coordinate, string expectedRevision)
    {
        if (string.IsNullOrWhiteSpace(componentId)) throw new ArgumentException("A component id is required.", nameof(componentId));
        ComponentId = componentId;
        Coordinate = coordinate ?? throw new ArgumentNullException(nameof(coordinate));
        if (string.IsNullOrWhiteSpace(expectedRevision)) throw new ContentRevisionRequiredException();
        ExpectedRevision = expectedRevision;
    }

    public string ComponentId { get; }
    public ContentEditCoordinate Coordinate { get; }
    public string ExpectedRevision { get; }
}

/// <summary>Delete acknowledgement for one component.</summary>
public sealed class ComponentDatasourceDeleteAcknowledgement
{
    /// <summary>
    /// The component id is not checked against the receipt here, so callers must pair them
    /// correctly.
    /// </summary>
    public ComponentDatasourceDeleteAcknowledgement(string componentId, ContentConditionalDeleteReceipt receipt)
    {
        if (string.IsNullOrWhiteSpace(componentId)) throw new ArgumentException("A component id is required.", nameof(componentId));
        ComponentId = componentId;
        Receipt = receipt ?? throw new ArgumentNullException(nameof(receipt));
    }

    public string ComponentId { get; }
    public ContentConditionalDeleteReceipt Receipt { get; }
}
