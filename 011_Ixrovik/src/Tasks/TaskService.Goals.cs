/*
 * Response shapes for goal endpoints: a project's goals together with the template catalog,
 * display specs and permissions, plus a bare success flag for operations returning nothing else.
 */
namespace Ixrovik.Tasks
{
	using System;
	using System.Collections.Generic;
	using Ixrovik.Ai;
	using Ixrovik.Models;

	[PreserveNamesAttribute]
	public class ProjectGoalsResponse
	{
		public Guid ProjectId { get; set; }
		public bool IncludeDescendants { get; set; }
		public List<Goal> Goals { get; set; }
		public List<GoalTemplateDefinition> Catalog { get; set; }
		public Dictionary<string, string> DisplaySpecs { get; set; }
		public Dictionary<string, string> Permissions { get; set; }
	}

	[PreserveNamesAttribute]
	public class GoalOkResponse
	{
		public bool Success { get; set; }
	}
}
