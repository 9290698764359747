/*
 * Fixed GUIDs for several templates and one field, kept as internal static readonly values so code
 * in the assembly compares against the same ids.
 */
using System;

namespace Ixrovik
{
	/// <summary>Well-known template and field ids.</summary>
	internal static class Ids
	{
		public static readonly Guid AiToolTemplateId = new Guid("A2E8A0D9-7B1F-4D1A-A2D8-8F3EA6D6F0B1");
		public static readonly Guid AgentSkillTemplateId = new Guid("5c24c1a4-f537-4efe-bd2e-16f3e41026ad");
		public static readonly Guid IxrovikSettingsTemplateId = new Guid("fcf3e2cf-b9e1-414b-923b-252866c0a6d7");
		public static readonly Guid DefaultAgentProfileFieldId = new Guid("addc4843-0789-4ef6-9a0f-ceb6b19bd895");
	}
}
