namespace Ixrovik
{
	/// <summary>
	/// An error reply that names its cause by a stable code the client can branch on, with a
	/// message for people.
	/// </summary>
	[PreserveNames]
	public class CodedErrorResponse
	{
		public string Error { get; set; }

		public string Message { get; set; }
	}
}
