/*
 * Pipeline arguments for building insert options. Processors read Parent and append
 * InsertOptionDto entries to the Options list, which is created once and can be added to but not
 * replaced.
 */
using System;
using System.Collections.Generic;
using Sitecore.Data.Items;
using Sitecore.Pipelines;

namespace Ixrovik.InsertOptions;

public class GetInsertOptionsArgs : PipelineArgs
{
    /// <summary>
    /// Must be set before processors run; MastersInsertOptionsProcessor returns without adding
    /// options when it is null.
    /// </summary>
    public Item Parent { get; set; } = null!;

    public List<InsertOptionDto> Options { get; } = new();
}

public class InsertOptionDto
{
    public Guid TypeId { get; set; }

    public string Name { get; set; } = null!;

    public string? Icon { get; set; }

    public string? Svg { get; set; }

    public string? Thumbnail { get; set; }

    public List<Guid>? CompatibleTypeIds { get; set; }

    public string Group { get; set; } = null!;

    public bool IsInvalid { get; set; }

    public string Message { get; set; } = null!;

    public bool HasLayout { get; set; }

    public bool IsCommandTemplate { get; set; }

    public object Action { get; set; } = null!;
}
