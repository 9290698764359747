using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Ai.Functions;
using Ixrovik.Mcp;
using Ixrovik.Models;

namespace Ixrovik.Ai
{
	/// <summary>
	/// Maps a stored "image input" setting to a tri-state: true, false, or null when unknown.
	/// </summary>
	public static class ModelImageInputCapability
	{
		/// <summary>
		/// Matching is trimmed and case-insensitive, so " YES " reads true. Only a checkbox treats
		/// blank or null as false; any other field leaves it unknown (null).
		/// </summary>
		public static bool? Read(string value, bool isCheckbox = false)
		{
			switch (value?.Trim().ToLowerInvariant())
			{
				case "1":
				case "yes":
					return true;

				case "0":
				case "no":
					return false;

				case "":
				case null:
					return isCheckbox ? false : null;

				default:
					return null;
			}
		}

		/// <summary>
		/// Inverse of Read: a checkbox gets "1" or empty, and any other field gets "Yes" or "No".
		/// </summary>
		public static string ImportedValue(
			IEnumerable<string> inputModalities,
			bool isCheckbox)
		{
			// Blank entries are dropped first, so a list holding only whitespace counts as empty
			// and returns null rather than "No".
			var modalities = inputModalities?.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
			if (modalities == null || modalities.Length == 0)
			{
				return null;
			}

			var hasImage = modalities.Any(value => string.Equals(
				value.Trim(),
				"image",
				StringComparison.OrdinalIgnoreCase));
			return isCheckbox ? (hasImage ? "1" : string.Empty) : (hasImage ? "Yes" : "No");
		}
	}

	/// <summary>
	/// Visitor-scoped capability overlay for one MCP grant. An instance with
	/// IsDirect = true is a direct-tool grant. Anything with IsDirect = false
	/// is a conversational grant whose agent runs use the run-mode read set.
	/// </summary>
	public sealed class McpExecutionPolicy
	{
		/// <summary>
		/// The host sets this at startup. Nothing in this class calls it.
		/// </summary>
		public static Func<Guid, System.Threading.Tasks.Task<bool>> GrantActiveProbe { get; set; }

		/// <summary>
		/// Instance-wide AI capability gate: returns the instance's enabled
		/// OAuth scopes. When unset, the gate stays open.
		/// </summary>
		public static Func<IReadOnlyList<string>> EnabledScopesProbe { get; set; }

		/// <summary>
		/// These key strings are persisted in agent context rows, so renaming one orphans the data
		/// already stored.
		/// </summary>
		public const string GrantIdKey = "mcpGrantId";
		public const string ClientIdKey = "mcpClientId";
		public const string HeadlessKey = "mcpHeadless";
		public const string ApprovalPolicyKey = "mcpApprovalPolicy";
		public const string WriteAllowedKey = "mcpWriteAllowed";
		public const string CostCeilingKey = "mcpCostCeiling";
		public const string DirectKey = "mcpDirect";
		public const string ApprovalPolicyEveryWrite = "every-write";
		public const string ApprovalPolicyDefault = "default";

		public Guid GrantId { get; set; }

		public string ClientName { get; set; }

		public string UserName { get; set; }

		public bool IsDirect { get; set; }

		public bool RequireApprovalForWrites { get; set; }

		public bool WriteAllowed { get; set; }

		public decimal? CostCeiling { get; set; }

		/// <summary>
		/// Defaults to true here, and ParsePersisted also falls back to true when the key is
		/// absent.
		/// </summary>
		public bool Headless { get; set; } = true;

		public ISet<string> ReadOnlyFunctionNames { get; set; } = new HashSet<string>(StringComparer.Ordinal);

		public string ApprovedBy
		{
			get
			{
				if (!string.IsNullOrWhiteSpace(ClientName))
				{
					// For example, UserName "ana" and client "cli" give "ana via MCP cli".
					return UserName + " via MCP " + ClientName;
				}

				return UserName + " via MCP";
			}
		}

		/// <summary>
		/// Ixrovik-owned context keys. They are stripped from a client-supplied
		/// context replacement and preserved from the persisted context, so a
		/// client overwrite can't erase the grant pointer.
		/// </summary>
		public static readonly IReadOnlyList<string> ReservedKeys = new[]
		{
			GrantIdKey,
			ClientIdKey,
			HeadlessKey,
			ApprovalPolicyKey,
			WriteAllowedKey,
			CostCeilingKey,
			DirectKey,
		};

		/// <summary>
		/// Functions added to the run-mode read set of every conversational
		/// grant: load-memories, read-agent-document, grep-agent-document and
		/// read-task-attachment. They are needed for ordinary grounding in an
		/// ask-mode conversation.
		/// </summary>
		public static readonly IReadOnlyList<string> ImplicitRunReadFunctions = new[]
		{
			"load-memories",
			"read-agent-document",
			"grep-agent-document",
			// A task-scoped agent's own prompt directs it to read its current
			// attachments.
			"read-task-attachment",
		};

		/// <summary>
		/// Renders the persisted grant overlay for an agent row's Context. Null
		/// when the context holds no grant id (the agent has no visitor
		/// authority).
		/// </summary>
		public static McpExecutionPolicy FromAgent(Agent agent)
		{
			var policy = ParsePersisted(agent);
			if (policy == null)
			{
				return null;
			}

			if (policy.IsDirect)
			{
				// A direct-tool grant does NOT carry the run-mode read set.
				return policy;
			}

			// Copied into a new set, so adding the profile's functions never changes the shared
			// static list.
			var readSet = new HashSet<string>(ImplicitRunReadFunctions, StringComparer.Ordinal);
			if (agent.ProfileId.HasValue)
			{
				try
				{
					var profile = AgentProfile.Load(agent.ProfileId.Value);
					if (profile != null)
					{
						readSet.UnionWith(profile.GetReadOnlyModeAllowedFunctions());
					}
				}
				catch (Exception)
				{
					// A missing/bad profile must not sink the read-mode prompt
					// for an otherwise valid grant — read as though there were
					// no profile.
				}
			}

			policy.ReadOnlyFunctionNames = readSet;
			return policy;
		}

		/// <summary>
		/// Grant-aware mode coercion: narrows the requested mode through the
		/// grant when the agent carries one, otherwise only normalizes it.
		/// </summary>
		public static string CoerceRunMode(Agent agent, string requestedMode)
		{
			// The run-mode read set is not needed here, so the profile load that FromAgent does is
			// skipped.
			var policy = ParsePersisted(agent);
			return policy != null
				? policy.EffectiveMode(requestedMode)
				: Agents.Execution.AgentModes.Normalize(requestedMode);
		}

		// Read straight from the row's context data.
		private static McpExecutionPolicy ParsePersisted(Agent agent)
		{
			var data = agent?.Context?.AdditionalData;
			if (data == null)
			{
				return null;
			}

			object raw;
			// The grant id is the only marker of a grant. Without it, the other overlay keys are
			// ignored.
			if (!data.TryGetValue(GrantIdKey, out raw) || raw == null)
			{
				return null;
			}

			Guid grantId;
			// An all-zero id counts as no grant.
			if (!Guid.TryParse(raw.ToString(), out grantId) || grantId == Guid.Empty)
			{
				return null;
			}

			return new McpExecutionPolicy
			{
				GrantId = grantId,
				UserName = agent.UserId,
				ClientName = ReadString(data, ClientIdKey),
				IsDirect = ReadBool(data, DirectKey, false),
				Headless = ReadBool(data, HeadlessKey, true),
				RequireApprovalForWrites = string.Equals(
					ReadString(data, ApprovalPolicyKey),
					ApprovalPolicyEveryWrite,
					StringComparison.OrdinalIgnoreCase),
				WriteAllowed = ReadBool(data, WriteAllowedKey, false),
				CostCeiling = ReadCostCeiling(data),
			};
		}

		/// <summary>
		/// Effective per-message cost ceiling for an agent run: the agent's own
		/// CostLimit, further tightened by a grant ceiling when the run came
		/// from an MCP client. Runs without a grant overlay are unchanged.
		/// </summary>
		public static decimal? EffectiveCostLimit(Agent agent)
		{
			if (agent == null)
			{
				return null;
			}

			var data = agent.Context?.AdditionalData;
			// Only checks that the key is present and does not validate the id, unlike
			// ParsePersisted. An unparsable grant id still applies the ceiling here.
			if (data == null || !data.ContainsKey(GrantIdKey))
			{
				return agent.CostLimit;
			}

			var ceiling = ReadCostCeiling(data);
			if (!ceiling.HasValue)
			{
				return agent.CostLimit;
			}

			// The lower of the two limits wins. For example, an own limit of 5 with a ceiling of 2
			// gives 2. With no own limit, the ceiling alone applies.
			return agent.CostLimit.HasValue
				? Math.Min(agent.CostLimit.Value, ceiling.Value)
				: ceiling.Value;
		}

		/// <summary>
		/// The grant ceiling alone, with no own-limit combination. Null outside
		/// a grant run or with no ceiling set.
		/// </summary>
		public static decimal? GetCostCeiling(Agent agent)
		{
			var data = agent?.Context?.AdditionalData;
			return data != null && data.ContainsKey(GrantIdKey) ? ReadCostCeiling(data) : null;
		}

		/// <summary>
		/// EffectiveCostLimit for callers that hold the own limit as a loose
		/// value and the agent context as unparsed JSON. Cheap substring gate
		/// first: only grant-overlay runs pay for a context parse.
		/// </summary>
		public static decimal? EffectiveCostLimit(decimal? costLimit, string agentContextJson)
		{
			if (string.IsNullOrEmpty(agentContextJson)
				|| agentContextJson.IndexOf(GrantIdKey, StringComparison.Ordinal) < 0)
			{
				return costLimit;
			}

			return EffectiveCostLimit(new Agent
			{
				CostLimit = costLimit,
				AgentContext = agentContextJson
			});
		}

		public string EffectiveMode(string requestedMode)
		{
			return Agents.Execution.AgentModes.Narrow(
				requestedMode,
				IsWriteAllowedNow(),
				RequireApprovalForWrites);
		}

		/// <summary>
		/// Writes grant keys onto the row's context data.
		/// </summary>
		public void WriteTo(AgentContextData context)
		{
			if (context == null)
			{
				throw new ArgumentNullException(nameof(context));
			}

			if (context.AdditionalData == null)
			{
				context.AdditionalData = new Dictionary<string, object>();
			}
			else
			{
				// Re-attaching cannot leave the prior grant's keys behind.
				foreach (var key in ReservedKeys)
				{
					context.AdditionalData.Remove(key);
				}
			}

			// The id is written as text, so ParsePersisted reads it back through ToString and
			// TryParse.
			context.AdditionalData[GrantIdKey] = GrantId.ToString("D");

			// When the client name is blank, its key is left out rather than stored empty. Because
			// of the removal loop above, no stale name survives.
			if (!string.IsNullOrWhiteSpace(ClientName))
			{
				context.AdditionalData[ClientIdKey] = ClientName;
			}

			// Bools are stored as objects. ReadBool parses their ToString form, so the stored
			// values "True" and "False" round-trip.
			context.AdditionalData[HeadlessKey] = Headless;
			context.AdditionalData[DirectKey] = IsDirect;
			context.AdditionalData[ApprovalPolicyKey] = RequireApprovalForWrites
				? ApprovalPolicyEveryWrite
				: ApprovalPolicyDefault;
			context.AdditionalData[WriteAllowedKey] = WriteAllowed;
			if (CostCeiling.HasValue)
			{
				// Formatted with the invariant culture to match ReadCostCeiling, so a
				// comma-decimal culture cannot corrupt the value.
				context.AdditionalData[CostCeilingKey] = CostCeiling.Value.ToString(
					System.Globalization.CultureInfo.InvariantCulture);
			}
		}


		/// <summary>
		/// True for Ixrovik-owned MCP overlay keys, case-insensitively.
		/// ReservedKeys is the overlay key set — a new overlay key must be
		/// added there or it becomes client-overwritable.
		/// </summary>
		public static bool IsReservedKey(string key)
		{
			return !string.IsNullOrEmpty(key)
				&& ReservedKeys.Contains(key, StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Drops Ixrovik-owned keys from a client-supplied context dictionary
		/// before it is merged/replaced into the agent's context, so the client
		/// can't forge or erase MCP grant state.
		/// </summary>
		public static void StripReservedKeys(Dictionary<string, object> data)
		{
			if (data == null)
			{
				return;
			}

			// ToList takes a snapshot of the keys, because removing entries while enumerating the
			// dictionary would throw.
			foreach (var key in data.Keys.Where(IsReservedKey).ToList())
			{
				data.Remove(key);
			}
		}

		/// <summary>
		/// Ixrovik-owned keys are stripped from the replacement context and
		/// preserved from the persisted context so a client overwrite can
		/// neither forge nor erase grant state.
		/// </summary>
		public static void CopyReservedKeys(AgentContextData persisted, AgentContextData replacement)
		{
			if (replacement == null)
			{
				return;
			}

			if (replacement.AdditionalData == null)
			{
				replacement.AdditionalData = new Dictionary<string, object>();
			}

			// Stripping has to run before the copy-back. Otherwise client-forged keys that have no
			// persisted counterpart would survive.
			StripReservedKeys(replacement.AdditionalData);

			var source = persisted?.AdditionalData;
			if (source == null)
			{
				return;
			}

			foreach (var pair in source.Where(p => IsReservedKey(p.Key)))
			{
				replacement.AdditionalData[pair.Key] = pair.Value;
			}
		}

		private static decimal? ReadCostCeiling(Dictionary<string, object> data)
		{
			var raw = ReadString(data, CostCeilingKey);
			decimal value;
			// A ceiling that is missing or unparsable counts as no ceiling, not zero.
			return !string.IsNullOrEmpty(raw)
				&& decimal.TryParse(raw, System.Globalization.NumberStyles.Number,
					System.Globalization.CultureInfo.InvariantCulture, out value)
				? value
				: (decimal?)null;
		}

		/// <returns>
		/// The instance's enabled OAuth scopes; null when the capability probe
		/// isn't wired, which fails open. When the probe itself fails, only the
		/// read scope is reported, so writes are denied.
		/// </returns>
		private static IReadOnlyList<string> ReadEnabledScopes()
		{
			var probe = EnabledScopesProbe;
			if (probe == null)
			{
				return null;
			}

			try
			{
				// A probe that returns null is treated as an empty list, which closes every gate,
				// unlike a probe that was never wired.
				return probe() ?? Array.Empty<string>();
			}
			catch (Exception)
			{
				// Fail CLOSED for write: an unverifiable capability probe must
				// never read as permission.
				return new[] { "ixrovik:read" };
			}
		}

		public bool IsWriteAllowedNow()
		{
			if (!WriteAllowed)
			{
				return false;
			}

			var enabled = ReadEnabledScopes();
			// Write needs both the grant flag and the instance-wide write scope. Only an unwired
			// probe skips the scope check.
			return enabled == null || enabled.Contains("ixrovik:write");
		}

		/// <summary>
		/// Classifies a function for MCP through the same McpToolPolicy
		/// traits table the denial guard enforces. "Served by the capture
		/// worker" includes the configuration dimension, so a worker-owned
		/// name reads NOT served when capture workers are not configured.
		/// </summary>
		public static McpFunctionTraits Traits(IAgentFunction function) => new McpFunctionTraits
		{
			FunctionName = function?.FunctionName,
			IsDialog = function is AgentDialogFunction,
			ServedByCaptureWorker =
				function is AgentDialogFunction dialog
				&& dialog.FunctionName != null
				&& McpToolPolicy.WorkerServedCaptureFunctions.Contains(dialog.FunctionName)
				&& CaptureWorkersConfigured(),
			IsOutboundMcp = function is Mcp.McpFunction,
			IsUnresolved = function == null || function is BaseAgentFunction.NoopFunction,
			DeclaresBackgroundWork = function != null
				&& Attribute.IsDefined(function.GetType(), typeof(McpBackgroundWorkAttribute)),
		};

		private static bool CaptureWorkersConfigured()
		{
			try
			{
				// Any failure to resolve the service reports the workers as not configured, which
				// marks worker-served names as not served.
				var service = DependencyInjection.ServiceLocator.ServiceProvider
					?.GetService(typeof(CaptureSidecar.CaptureService)) as CaptureSidecar.CaptureService;
				return service?.Workers.IsConfigured() == true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public bool IsRead(string functionName)
		{
			return McpToolPolicy.IsRead(functionName, ReadOnlyFunctionNames);
		}

		/// <summary>
		/// Denial reason for a dispatch guard, or null when the invocation may
		/// run. Called before any function authorizes, fetches, or writes.
		/// </summary>
		public string GetDenialReason(IAgentFunction function, bool isJavaScriptTool)
		{
			var traits = Traits(function);
			// Direct grants skip the "ixrovik:agents" instance gate; that gate applies only to
			// conversational runs.
			if (IsDirect)
			{
				var direct = McpToolPolicy.GetDirectDenialReason(traits);
				if (direct != null)
				{
					return direct;
				}

				if (isJavaScriptTool)
				{
					return "JavaScript tools are not available to MCP clients.";
				}

				// Checks the read set, which stays empty for direct grants unless it is set
				// elsewhere. Without write, only names that McpToolPolicy classes as reads pass.
				if (!IsWriteAllowedNow() && !IsRead(traits.FunctionName))
				{
					return "This grant does not include the ixrovik:write scope.";
				}

				return null;
			}

			var enabled = ReadEnabledScopes();
			if (enabled != null && !enabled.Contains("ixrovik:agents"))
			{
				return "Agent runs from MCP clients are turned off on this instance.";
			}

			var denial = McpToolPolicy.GetRunDenialReason(
				traits,
				RequireApprovalForWrites,
				isJavaScriptTool);
			if (denial != null)
			{
				return denial;
			}

			// WriteAllowed is the write gate on every grant kind: the denial
			// fires before the per-agent approval prompt.
			if (!IsWriteAllowedNow() && !IsRead(traits.FunctionName))
			{
				return "This agent may only read: it has no write access for MCP clients.";
			}

			return null;
		}

		/// <summary>
		/// Whether a run-time invocation needs per-message human approval before
		/// it executes. Reads never prompt; only write functions, and only under
		/// the strict approval policy.
		/// </summary>
		public bool RequiresApprovalForFunction(string functionName)
		{
			// Every non-read counts as a write here, including names that are unknown.
			return RequireApprovalForWrites && !IsRead(functionName);
		}

		/// <summary>
		/// Pre-dispatch binding: an approved call may run only while its
		/// recorded approval still matches the call id and arguments, so an
		/// older approval can't be replayed against different arguments.
		/// </summary>
		public static bool IsApprovalValidFor(
			AgentToolCall approvedCall,
			string callId,
			string arguments)
		{
			return approvedCall != null
				&& Agents.Execution.ToolCallApprovalBinding.IsValid(
					Agents.Execution.ApprovalBindingMode.Mcp,
					approvedCall.ApprovalBy,
					approvedCall.ToolCallId,
					approvedCall.FunctionArguments,
					callId,
					arguments);
		}

		private static string ReadString(Dictionary<string, object> data, string key)
		{
			object value;
			return data.TryGetValue(key, out value) && value != null ? value.ToString() : null;
		}

		private static bool ReadBool(Dictionary<string, object> data, string key, bool defaultValue)
		{
			var raw = ReadString(data, key);
			bool parsed;
			return raw != null && bool.TryParse(raw, out parsed) ? parsed : defaultValue;
		}
	}
}
