/*
 * Prepares Guid collections for SQL: Normalize drops empty and duplicate ids (null input gives an
 * empty list), and ToTable puts them in one "Value" column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Ixrovik.Services;

internal static class SqlGuidList
{
    internal static List<Guid> Normalize(IEnumerable<Guid>? ids) =>
        (ids ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList();

    internal static DataTable ToTable(IEnumerable<Guid> ids)
    {
        var table = new DataTable();
        table.Columns.Add("Value", typeof(Guid));
        foreach (var id in ids) table.Rows.Add(id);
        return table;
    }
}
