/*
 * Immutable, value-equal record bundling one entry's identifiers, content type and owner details.
 */
using System;
using Ixrovik.Contentful.Cda;

namespace Ixrovik.Contentful;

internal sealed record ContentfulPasteSource(
    Guid Block,
    string EntryId,
    string Name,
    Guid TemplateId,
    CdaContentType Type,
    bool TypeHasOwnerLink,
    string Owner,
    bool OwnerKnown);
