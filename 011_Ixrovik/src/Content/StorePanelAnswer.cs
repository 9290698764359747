namespace Ixrovik.Content
{
	/// <summary>One editor answer: a status and a JSON document.</summary>
	public sealed class StorePanelAnswer
	{
		/// <summary>The media type every editor route answers with.</summary>
		public const string ContentType = "application/json; charset=utf-8";

		public StorePanelAnswer(int status, string json)
		{
			Status = status;
			// A null body is replaced with an empty JSON object, so an answer always carries valid
			// JSON.
			Json = json ?? "{}";
		}

		public int Status { get; }

		public string Json { get; }
	}
}
