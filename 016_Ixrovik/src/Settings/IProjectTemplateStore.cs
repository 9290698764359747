/*
 * Project templates addressed by Guid. Both reads take an includeDisabled flag that defaults to
 * false, Save takes a request and returns a definition, and Delete takes an id.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Ai;

namespace Ixrovik.Settings;

public interface IProjectTemplateStore
{
	IReadOnlyList<ProjectTemplateDefinition> GetAll(bool includeDisabled = false);
	ProjectTemplateDefinition Get(Guid id, bool includeDisabled = false);
	ProjectTemplateDefinition Save(ProjectTemplateSaveRequest request);
	void Delete(Guid id);
}
