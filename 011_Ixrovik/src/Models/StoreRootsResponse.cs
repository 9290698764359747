/*
 * Lists store roots as loose key-value maps whose values may be null.
 */
using System.Collections.Generic;

namespace Ixrovik.Models;

[PreserveNames]
public sealed class StoreRootsResponse
{
    public IReadOnlyList<IDictionary<string, object?>>? roots { get; set; }
}
