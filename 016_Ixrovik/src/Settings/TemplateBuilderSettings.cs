/*
 * Holds two lists of skill ids. Clone gives the copy its own lists, so changing one instance's
 * lists leaves the other's unchanged.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Settings;

public class TemplateBuilderSettings
{
    public TemplateBuilderSettings Clone()
    {
        return new TemplateBuilderSettings
        {
            SkillIds = new List<Guid>(SkillIds),
            PreloadSkillIds = new List<Guid>(PreloadSkillIds)
        };
    }

    public List<Guid> SkillIds { get; set; } = new List<Guid>();

    public List<Guid> PreloadSkillIds { get; set; } = new List<Guid>();
}
