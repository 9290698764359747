/*
 * Immutable restore request naming a version id, locale and Expect list.
 */
using System.Collections.Generic;

namespace Ixrovik.Magnolia.Protocol.Requests;

public sealed record RestoreRequest(
    string VersionId,
    string Locale,
    IReadOnlyList<string> Expect
);
