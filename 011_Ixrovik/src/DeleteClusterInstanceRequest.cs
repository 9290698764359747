using Newtonsoft.Json;

namespace Ixrovik
{
	/// <summary>
	/// Asks to remove one stale instance from the cluster registry.
	/// </summary>
	[PreserveNames]
	public class DeleteClusterInstanceRequest
	{
		[JsonProperty("instanceId")]
		public string InstanceId { get; set; }
	}
}
