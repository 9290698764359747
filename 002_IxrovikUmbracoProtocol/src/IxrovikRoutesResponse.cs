using System;
using System.Collections.Generic;
namespace Ixrovik.Umbraco.Protocol
{
    /// <summary>
    ///     The document routes a daemon holds, read back as a batch by the entities asked for.
    /// </summary>
    /// <remarks>
    ///     <see cref="Items" /> covers the requested entities the daemon holds routes for, in no particular
    ///     order. <see cref="Refused" /> and <see cref="Missing" /> mirror <see cref="IxrovikRevisionsResponse" />.
    /// </remarks>
    /// <param name="Items">The documented entities the daemon holds, one per requested uuid it knows.</param>
    /// <param name="Refused">Entity uuids skipped for bad input.</param>
    /// <param name="Missing">Entity uuids that were read but about which it documents nothing.</param>
    public sealed record IxrovikRoutesResponse(
        IReadOnlyList<IxrovikDocumentRoutes> Items,
        IReadOnlyList<Guid> Refused,
        IReadOnlyList<Guid> Missing);
}
