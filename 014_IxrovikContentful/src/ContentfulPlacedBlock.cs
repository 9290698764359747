/*
 * Immutable record tying an item and entry to its edit coordinate and revision.
 */
using System;
using Ixrovik.Content;

namespace Ixrovik.Contentful;

internal sealed record ContentfulPlacedBlock(
    Guid ItemId,
    string EntryId,
    string Name,
    ContentEditCoordinate Coordinate,
    string Revision);
