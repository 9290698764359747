/*
 * Bundles the connector's schema as seven read-only lists: tables, sites, stages, storages, column
 * layouts, containers and collections.
 */
using System.Collections.Generic;

namespace Ixrovik.Typo3.Protocol.Answers
{
    /// <summary>
    /// The Columns list holds SchemaLayout entries.
    /// </summary>
    public sealed record ConnectorSchema(
        IReadOnlyList<SchemaTable> Tables,
        IReadOnlyList<SchemaSite> Sites,
        IReadOnlyList<SchemaStage> Stages,
        IReadOnlyList<SchemaStorage> Storages,
        IReadOnlyList<SchemaLayout> Columns,
        IReadOnlyList<SchemaContainer> Containers,
        IReadOnlyList<SchemaCollection> Collections
    );
}
