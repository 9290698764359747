/*
 * Declares an editing contract for a component layout. One read returns the editable layout for a
 * LayoutKind. Every write takes a content coordinate, the same kind, an expected revision string
 * and an optional cancellation token, and returns a ComponentLayoutWriteResult.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Layout.Model;

namespace Ixrovik.ComponentProviders;

public interface IEditableComponentLayoutProvider
{
    Task<EditableComponentLayout> GetEditableComponentLayoutAsync(LayoutKind kind, CancellationToken cancellationToken = default);

    Task<ComponentLayoutWriteResult> UpdateRenderingParametersAsync(ContentEditCoordinate coordinate, LayoutKind kind, string expectedRevision, string componentId, IDictionary<string, string> parameters, CancellationToken cancellationToken = default);
    Task<ComponentLayoutWriteResult> UpdateRenderingRulesAsync(ContentEditCoordinate coordinate, LayoutKind kind, string expectedRevision, string componentId, string rulesJson, string rawRulesXml = null, CancellationToken cancellationToken = default);
    Task<ComponentLayoutWriteResult> MoveComponentAsync(ContentEditCoordinate coordinate, LayoutKind kind, string expectedRevision, string componentId, string placeholder, int index, CancellationToken cancellationToken = default);
    /// <summary>
    /// name is optional and defaults to null; the caller chooses the component id and placement.
    /// </summary>
    Task<ComponentLayoutWriteResult> AddComponentAsync(ContentEditCoordinate coordinate, LayoutKind kind, string expectedRevision, Guid componentTypeId, string componentId, string placeholder, int index, string name = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Several component ids go in one call under a single expected revision; contentRevisions is
    /// an optional string-to-string map that defaults to null.
    /// </summary>
    Task<ComponentLayoutWriteResult> RemoveComponentsAsync(ContentEditCoordinate coordinate, LayoutKind kind, string expectedRevision, IReadOnlyList<string> componentIds, IReadOnlyDictionary<string, string> contentRevisions = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// RestoreLayoutAsync and PutBackComponentsAsync both take a preimage string the caller passes
    /// in; put-back also takes a list of ComponentPutBack placements.
    /// </summary>
    Task<ComponentLayoutWriteResult> RestoreLayoutAsync(ContentEditCoordinate coordinate, LayoutKind kind, string expectedRevision, string opaquePreimage, CancellationToken cancellationToken = default);
    Task<ComponentLayoutWriteResult> PutBackComponentsAsync(ContentEditCoordinate coordinate, LayoutKind kind, string expectedRevision, string opaquePreimage, IReadOnlyList<ComponentPutBack> placements, CancellationToken cancellationToken = default);
}
