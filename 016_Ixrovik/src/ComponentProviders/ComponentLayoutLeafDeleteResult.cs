/*
 * Bundles a layout write result with datasource delete acknowledgements and a write guarantee. The
 * constructor checks them once, so an instance never holds a null layout or an empty,
 * null-containing or duplicated acknowledgement list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.ComponentProviders;

public sealed class ComponentLayoutLeafDeleteResult
{
    public ComponentLayoutLeafDeleteResult(
        ComponentLayoutWriteResult layout,
        IEnumerable<ComponentDatasourceDeleteAcknowledgement> datasourceDeletes,
        Ixrovik.Content.ContentWriteGuarantee guarantee)
    {
        Layout = layout ?? throw new ArgumentNullException(nameof(layout));
        // ToArray copies the sequence, so it is enumerated only once and later changes to the
        // source are not seen.
        var values = (datasourceDeletes ?? throw new ArgumentNullException(nameof(datasourceDeletes))).ToArray();
        if (values.Length == 0 || values.Any(value => value is null))
        {
            throw new ArgumentException("At least one datasource acknowledgement is required.", nameof(datasourceDeletes));
        }

        // ComponentIds are compared ordinally, so two acknowledgements for "a" fail, while "a" and
        // "A" pass as distinct.
        if (values.Select(value => value.ComponentId).Distinct(StringComparer.Ordinal).Count() != values.Length)
        {
            throw new ArgumentException("Each component may have one datasource acknowledgement.", nameof(datasourceDeletes));
        }

        DatasourceDeletes = Array.AsReadOnly(values);
        Guarantee = Ixrovik.Operations.ContentWriteGuarantees.RequireKnown(guarantee);
    }

    public ComponentLayoutWriteResult Layout { get; }

    public IReadOnlyList<ComponentDatasourceDeleteAcknowledgement> DatasourceDeletes { get; }

    public Ixrovik.Content.ContentWriteGuarantee Guarantee { get; }
}
