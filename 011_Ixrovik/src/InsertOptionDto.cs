using System;

namespace Ixrovik
{
	/// <summary>Insert option payload sent to editor tree clients.</summary>
	public class InsertOptionDto
	{
		/// <summary>
		/// Template id here is a Guid, while ItemDto carries it as a string.
		/// </summary>
		public string Name { get; set; }

		public Guid TemplateId { get; set; }

		public string Icon { get; set; }

		public string Thumbnail { get; set; }
	}
}
