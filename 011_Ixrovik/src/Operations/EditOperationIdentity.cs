using System;

namespace Ixrovik.Operations;

/// Client-identity handling for persisted edit-operation writes.
///
/// StripClientIdentity clears the client-supplied identity fields of an operation
/// (User, ToolCallId, and the execution subject/user fields of field and publish
/// operations) so they are not persisted as identity.
public static class EditOperationIdentity
{
	/// <summary>
	/// Mutates the given instance in place and returns that same instance. Null in gives null out.
	/// </summary>
	public static EditOperation StripClientIdentity(EditOperation operation)
	{
		if (operation == null) return null;
		operation.User = null;
		operation.ToolCallId = null;
		if (operation is EditFieldOperation fieldOperation)
		{
			fieldOperation.ExecutionUserName = null;
			fieldOperation.ExecutionSubjectId = null;
		}
		if (operation is PublishItemOperation publishOperation)
		{
			publishOperation.ExecutionSubjectId = null;
			publishOperation.ExecutionSubjectKind = null;
		}
		return operation;
	}

	/// Resolves the edit AUTHOR for a write. With no operation user the session user
	/// is the author. An operation user without an AgentId takes the session's AgentId
	/// when the session has one; an operation already carrying AgentId is left untouched.
	public static User ResolveAuthor(User operationUser, User sessionUser)
	{
		if (operationUser == null)
		{
			return sessionUser;
		}
		// The AgentId is copied only when the operation user has none. Ai becomes true only when
		// the session's AgentId is non-empty.
		if (operationUser.AgentId == null && sessionUser?.AgentId != null)
		{
			operationUser.AgentId = sessionUser.AgentId;
			operationUser.Ai = !string.IsNullOrEmpty(sessionUser.AgentId);
		}
		return operationUser;
	}

	/// Returns an error when an incoming operation reuses the id of a stored operation
	/// written by another author; null when there is no stored operation, on redo, or
	/// when the authors match.
	public static string GetForeignOperationIdError(EditOperation stored, EditOperation incoming, bool isRedo)
	{
		// A null incoming user never matches, so an existing stored row gives the error unless
		// isRedo is set.
		if (stored == null || isRedo || IsSameAuthor(stored.User, incoming?.User))
		{
			return null;
		}
		return "Edit operation id '" + incoming?.Id + "' is already used by another author; send the edit with a new operation id.";
	}

	public static bool IsSameAuthor(User stored, User incoming)
	{
		// A blank name on either side never counts as the same author.
		if (string.IsNullOrWhiteSpace(stored?.Name) || string.IsNullOrWhiteSpace(incoming?.Name))
		{
			return false;
		}
		if (!string.Equals(stored.Name, incoming.Name, StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}
		Guid? storedAgent = ParseAgentId(stored.AgentId);
		Guid? incomingAgent = ParseAgentId(incoming.AgentId);
		// An agent and a non-agent with the same name are different authors. An AgentId that is
		// not a Guid counts as no agent.
		if (storedAgent.HasValue != incomingAgent.HasValue)
		{
			return false;
		}
		return !storedAgent.HasValue || storedAgent.Value == incomingAgent.Value;
	}

	/// Whether a stored stack row was produced by the given session: same session id
	/// and the same non-empty user subject. Rows with an empty subject never match.
	public static bool IsOwnSessionRow(EditOperation row, EditSession session)
	{
		// A session mismatch or a null on either side gives false.
		if (row == null || session == null || row.SessionId != session.SessionId)
		{
			return false;
		}
		string rowSubject = row.User?.SubjectId;
		string sessionSubject = session.User?.SubjectId;
		// Subjects are compared case-sensitively, unlike the case-insensitive name check in
		// IsSameAuthor.
		return !string.IsNullOrWhiteSpace(rowSubject)
			&& !string.IsNullOrWhiteSpace(sessionSubject)
			&& string.Equals(rowSubject, sessionSubject, StringComparison.Ordinal);
	}

	private static Guid? ParseAgentId(string agentId)
	{
		return Guid.TryParse(agentId, out Guid parsed) ? parsed : null;
	}
}
