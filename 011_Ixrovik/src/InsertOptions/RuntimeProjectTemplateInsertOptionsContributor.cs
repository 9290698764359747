using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Settings;

namespace Ixrovik.InsertOptions;

public sealed class RuntimeProjectTemplateInsertOptionsContributor : IInsertOptionsContributor, IInsertOptionsIdContributor
{
    private static readonly Guid TodoListTemplateId = Guid.Parse("e1a2b3c4-d5e6-f7a8-b9c0-d1e2f3a4b5c6");
    private static readonly string TodoListTypeToken = TodoListTemplateId.ToString("D");
    private readonly IProjectTemplateStore _projectTemplates;

    public RuntimeProjectTemplateInsertOptionsContributor(IProjectTemplateStore projectTemplates)
    {
        _projectTemplates = projectTemplates;
    }

    public int Order => 200;

    public void Contribute(Ixrovik.Content.ContentItemDescriptor parent, List<InsertOptionDto> options)
    {
        if (parent == null)
        {
            return;
        }

        Contribute(parent.Id, options);
    }

    public void Contribute(Guid parentId, List<InsertOptionDto> options)
    {
        // Skips the option when an earlier contributor already added one with the same type token,
        // compared case-insensitively, so the option appears at most once.
        if (options == null || options.Any(option => string.Equals(option.TypeId, TodoListTypeToken, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        if (!IsTaskTemplate(parentId))
        {
            return;
        }

        options.Add(new InsertOptionDto
        {
            TypeId = TodoListTypeToken,
            Name = "Todo List",
            Group = "Templates",
            HasLayout = false,
            IsCommandTemplate = false
        });
    }

    private bool IsTaskTemplate(Guid itemId)
    {
        // Scans every template returned by GetAll(true). A template whose task list is null counts
        // as no match.
        return _projectTemplates.GetAll(true).Any(template => template.TaskTemplates?.Any(task => task.Id == itemId) == true);
    }
}
