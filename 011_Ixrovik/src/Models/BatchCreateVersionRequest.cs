/*
 * Wraps a list of item descriptors so one request names several items for version creation.
 */
#nullable disable
using System.Collections.Generic;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>Request body for <c>/api/sitecore/GridCommon/BatchCreateVersion</c>.</summary>
[PreserveNames]
public class BatchCreateVersionRequest
{
    public List<ItemDescriptor> Items { get; set; }
}
