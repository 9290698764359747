/*
 * Names one media root and whether it has children.
 */
using System;

namespace Ixrovik.Contentful.Contracts;

public sealed record ContentfulPilotMediaRoot(Guid ItemId, string Name, string Place, bool HasChildren);
