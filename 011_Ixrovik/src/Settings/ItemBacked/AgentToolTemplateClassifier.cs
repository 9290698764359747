using System;
using System.Collections.Generic;

namespace Ixrovik.Settings.ItemBacked;

/// <summary>The content template ids of the agent tool items.</summary>
internal static class AgentToolTemplateClassifier
{
    /// <summary>True when <paramref name="templateId"/> is one of the tool templates.</summary>
    internal static bool IsToolTemplate(Guid templateId)
        => ToolTemplateIds.Contains(templateId);

    /// <summary>The JavaScript tool content template id.</summary>
    internal static readonly Guid JavaScriptToolTemplateId = Guid.Parse("9824e63b-b319-467b-be47-604b111f626f");

    /// <summary>Every tool content template id.</summary>
    internal static readonly HashSet<Guid> ToolTemplateIds = new()
    {
        Guid.Parse("a2e8a0d9-7b1f-4d1a-a2d8-8f3ea6d6f0b1"),
        JavaScriptToolTemplateId,
        Guid.Parse("b1c2d3e4-5f6a-7b8c-9d0e-1f2a3b4c5d6e"),
        Guid.Parse("2e3c9b8f-4d5a-4a8a-9c1f-7b2d6a1c3e4f"),
        Guid.Parse("b7c4e9f2-6a8d-4d21-b5e7-3f8c9d2a1e4b"),
        Guid.Parse("8f2e4a6b-3c5d-4e7f-9a1b-2d3e4f5a6b7c"),
        Guid.Parse("9a1b2c3d-4e5f-6a7b-8c9d-0e1f2a3b4c5d"),
    };
}
