using System.Collections.Generic;

namespace Ixrovik.Operations
{
	/// <summary>
	/// Operation to update rendering parameters (conditional renderings) on a component.
	/// </summary>
	public class UpdateRenderingParametersOperation : EditOperation
	{
		public string ComponentId { get; set; }
		/// <summary>
		/// New parameter values.
		/// </summary>
		public Dictionary<string, string> Parameters { get; set; }
		/// <summary>
		/// Parameter values as they stood before the edit.
		/// </summary>
		public Dictionary<string, string> PreviousParameters { get; set; }
	}

	/// <summary>
	/// Operation to update rendering rules (personalization) on a component.
	/// </summary>
	public class UpdateRenderingRulesOperation : EditOperation
	{
		public string ComponentId { get; set; }
		public string RulesJson { get; set; }
		/// <summary>
		/// The rules XML as it stood before the edit.
		/// </summary>
		public string PreviousRulesXml { get; set; }
	}
}
