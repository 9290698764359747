/*
 * Immutable record holding Umbraco values alongside an optional revision, a content hash, an
 * optional template id and a source string.
 */
using Ixrovik.Umbraco.Management;
using System;
using System.Collections.Generic;

namespace Ixrovik.Umbraco.Contracts;

internal sealed record UmbracoSnapshot(
    IReadOnlyList<UmbracoValue> Values,
    long? Revision,
    string ContentHash,
    Guid? Template,
    string Source);
