using System;
using System.Collections.Generic;
namespace Ixrovik.Umbraco.Protocol
{
    /// <summary>
    ///     The revision rows a daemon holds, answering a request for a set of entity uuids.
    /// </summary>
    /// <remarks>
    ///     <see cref="Items" /> covers the requested entities the daemon holds rows for, in no particular order.
    /// </remarks>
    /// <param name="Items">The held rows.</param>
    /// <param name="Refused">Entity uuids skipped for bad input.</param>
    /// <param name="Missing">Entity uuids that were read but name no entity the daemon holds.</param>
    public sealed record IxrovikRevisionsResponse(
        IReadOnlyList<IxrovikRevisionRow> Items,
        IReadOnlyList<Guid> Refused,
        IReadOnlyList<Guid> Missing);
}
