/*
 * Decides how agent dialog requests reach browser edit sessions for background page captures.
 * Three dialog types count as automatic captures: they are flagged for background rendering,
 * pinned to one session by id, and replayed only to that session. Other dialogs replay to any
 * session unless they are pinned. Capture ownership is claimed per session, a capture session is
 * chosen by ranking the candidates, and pending dialogs are filtered by the same replay rule to
 * build JSON diagnostics records.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.CaptureSidecar;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai
{
	[PreserveNames]
	public class PendingDialogDiagnosticsRecord
	{
		[JsonProperty("callbackId")]
		public string CallbackId { get; set; }

		[JsonProperty("dialogType")]
		public string DialogType { get; set; }

		[JsonProperty("title")]
		public string Title { get; set; }

		[JsonProperty("createdAt")]
		public DateTime CreatedAt { get; set; }

		[JsonProperty("replayableToCurrentSession")]
		public bool ReplayableToCurrentSession { get; set; }

		[JsonProperty("acceptedCount")]
		public int AcceptedCount { get; set; }

		[JsonProperty("firstAcceptedAt")]
		public DateTime? FirstAcceptedAt { get; set; }

		[JsonProperty("replayCount")]
		public int ReplayCount { get; set; }
	}

	/// <summary>
	/// Read-only view of a pending dialog with its acceptance and replay counters, used as input to
	/// the diagnostics builder.
	/// </summary>
	public struct PendingDialogSnapshot
	{
		public AgentDialogRequest Request { get; }
		public DateTime CreatedAt { get; }
		public int AcceptedCount { get; }
		public DateTime? FirstAcceptedAt { get; }
		public int ReplayCount { get; }

		public PendingDialogSnapshot(AgentDialogRequest request, DateTime createdAt, int acceptedCount = 0, DateTime? firstAcceptedAt = null, int replayCount = 0)
		{
			Request = request;
			CreatedAt = createdAt;
			AcceptedCount = acceptedCount;
			FirstAcceptedAt = firstAcceptedAt;
			ReplayCount = replayCount;
		}
	}

	public static class BrowserBoundCaptureRouting
	{
		/// <summary>
		/// Case-insensitive match against exactly three dialog types; null or any other type is not
		/// automatic.
		/// </summary>
		public static bool IsAutomaticDialogType(string dialogType)
		{
			return string.Equals(dialogType, "capture-page-screenshot", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(dialogType, "capture-page-dom", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(dialogType, "create-component-thumbnail", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Changes the request in place and returns whether it was automatic. An existing
		/// RenderMode is kept, and a blank one becomes "preview".
		/// </summary>
		public static bool PrepareAutomaticDialogRequest(AgentDialogRequest request)
		{
			if (request == null || !IsAutomaticDialogType(request.DialogType))
			{
				return false;
			}

			request.BackgroundCapture = true;
			if (string.IsNullOrWhiteSpace(request.RenderMode))
			{
				request.RenderMode = "preview";
			}

			return true;
		}

		public static bool ShouldReplayPendingDialogToSession(AgentDialogRequest request, Guid sessionId)
		{
			if (request == null)
			{
				return false;
			}

			// A parseable target id limits replay to that one session. Otherwise an unpinned
			// screenshot request is never replayed, while an unpinned non-automatic dialog replays
			// to every session.
			if (Guid.TryParse(request.TargetSessionId, out var targetSessionId))
			{
				return targetSessionId == sessionId;
			}

			return !IsAutomaticDialogType(request.DialogType);
		}

		public static bool TryAssignAutomaticDialogToSession(AgentDialogRequest request, Guid sessionId)
		{
			if (request == null || !IsAutomaticDialogType(request.DialogType))
			{
				return false;
			}

			// The "D" format gives the hyphenated form, which Guid.TryParse in
			// ShouldReplayPendingDialogToSession reads back.
			request.TargetSessionId = sessionId.ToString("D");
			return true;
		}

		// Claims capture ownership for the session. An existing browser owner is replaced only when its pinned
		// session is no longer reachable.
		public static string TryClaimForSession(CaptureOwnership ownership, Guid sessionId, bool pinnedSessionReachable)
		{
			// Returns null whenever no claim is made; otherwise it returns the value from
			// AssignBrowser unchanged.
			if (ownership == null || sessionId == Guid.Empty)
			{
				return null;
			}

			switch (ownership.Kind)
			{
				case CaptureOwnerKind.Unassigned:
					return ownership.AssignBrowser(sessionId);
				case CaptureOwnerKind.Browser:
					// A browser owner with no recorded session id is also left in place.
					if (pinnedSessionReachable || !ownership.BrowserSessionId.HasValue)
					{
						return null;
					}
					ownership.ReleaseBrowser(ownership.BrowserSessionId.Value);
					return ownership.AssignBrowser(sessionId);
				// Owners of any other kind are never taken over.
				default:
					return null;
			}
		}

		// Selects the session for a background capture: sessions with an active transport first, then sessions
		// that have the target item open, then the invoking session, then the original candidate order.
		public static EditSession SelectBackgroundCaptureSession(IEnumerable<EditSession> candidates, Guid? invokingSessionId, string targetStore, string targetItemId)
		{
			if (candidates == null)
			{
				return null;
			}

			// Example: for candidates [A, the invoking session with no transport; B, with a
			// transport], B is picked. When transport is equal, having the target item open
			// outranks being the invoking session. The original index breaks ties, so the earliest
			// equal candidate wins, and an empty or all-null list gives null.
			return candidates
				.Where(session => session != null)
				.Select((session, index) => new { session, index })
				.OrderByDescending(entry => entry.session.HasActiveTransport)
				.ThenByDescending(entry => HasItemOpen(entry.session, targetStore, targetItemId))
				.ThenByDescending(entry => invokingSessionId.HasValue && entry.session.SessionId == invokingSessionId.Value)
				.ThenBy(entry => entry.index)
				.Select(entry => entry.session)
				.FirstOrDefault();
		}

		// Whether the edit session currently has exactly the requested item open. Compares the session's
		// (Database, Id) pair against the request's store and item id with ordinal equality, comparing ids as
		// GUIDs when both parse.
		internal static bool HasItemOpen(EditSession session, string store, string itemId)
		{
			ItemDescriptor item = session?.Item;
			if (item is null || string.IsNullOrWhiteSpace(store) || string.IsNullOrWhiteSpace(itemId))
			{
				return false;
			}
			// The store comparison is case-sensitive and untrimmed, unlike the item id.
			if (!string.Equals(item.Database, store, StringComparison.Ordinal)) { return false; }
			// When both ids parse as GUIDs, braced and plain forms of the same id match; otherwise
			// the trimmed text is compared ordinally.
			if (Guid.TryParse(itemId, out Guid requestedId) && Guid.TryParse(item.Id, out Guid sessionId))
			{
				return requestedId == sessionId;
			}
			return string.Equals(item.Id?.Trim(), itemId.Trim(), StringComparison.Ordinal);
		}

		public static List<PendingDialogDiagnosticsRecord> BuildPendingDialogDiagnostics(IEnumerable<PendingDialogSnapshot> pendingDialogs, IEnumerable<Guid> agentIds, Guid sessionId)
		{
			if (sessionId == Guid.Empty || pendingDialogs == null)
			{
				return new List<PendingDialogDiagnosticsRecord>();
			}

			// Agent ids are compared as strings in Guid.ToString() default form, ignoring case, so
			// a request AgentId written with braces would not match.
			var agentIdStrings = new HashSet<string>(agentIds?.Select(id => id.ToString()) ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

			// ReplayableToCurrentSession is always true in the output, because requests that would
			// not replay to this session are filtered out first.
			return pendingDialogs
				.Where(p => p.Request != null && !string.IsNullOrEmpty(p.Request.AgentId) && agentIdStrings.Contains(p.Request.AgentId))
				.Where(p => ShouldReplayPendingDialogToSession(p.Request, sessionId))
				.Select(p => new PendingDialogDiagnosticsRecord
				{
					CallbackId = p.Request.CallbackId,
					DialogType = p.Request.DialogType,
					Title = p.Request.Title,
					CreatedAt = p.CreatedAt,
					ReplayableToCurrentSession = true,
					AcceptedCount = p.AcceptedCount,
					FirstAcceptedAt = p.FirstAcceptedAt,
					ReplayCount = p.ReplayCount
				})
				.ToList();
		}
	}
}
