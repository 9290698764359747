using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik;

namespace Ixrovik.Ai.Clients
{
	/// <summary>
	/// Applies an Anthropic reasoning effort to a request and tells whether a request the model
	/// rejected because of its effort should be retried. Other failures keep their original error.
	/// </summary>
	internal static class AnthropicReasoningEffort
	{
		internal static bool ShouldRetry(HttpStatusCode status, string content, string effort, bool allowRetry)
		{
			// Only a 400 on a request that actually set an effort, with retry still allowed, is
			// worth retrying.
			if (!allowRetry || string.IsNullOrEmpty(effort) || status != HttpStatusCode.BadRequest)
				return false;
			try
			{
				// A body that is not JSON, or has no error object, gives false, leaving the
				// original error in place.
				var error = JObject.Parse(content)["error"] as JObject;
				return error?["type"]?.ToString() == "invalid_request_error"
					&& System.Text.RegularExpressions.Regex.IsMatch(
						error?["message"]?.ToString() ?? string.Empty,
						@"\beffort\b",
						System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			}
			catch (JsonException) { return false; }
		}

		internal static void Apply(JObject payload, string effort)
		{
			// A null or empty effort leaves the payload unchanged, so no output_config is sent.
			if (!string.IsNullOrEmpty(effort))
				payload["output_config"] = new JObject { ["effort"] = effort };
		}
	}
}
