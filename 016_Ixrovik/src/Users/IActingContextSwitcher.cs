using System;
using Ixrovik.Security;

namespace Ixrovik.Users;

// Scopes a block of work under another subject: while the returned lease is alive, the current context resolver and
// every IActingSubjectAccessor consumer read that subject. Nesting is allowed; disposal restores the previous
// subject.
public interface IActingContextSwitcher
{
	/// <summary>
	/// Dispose the returned lease to go back to the previous subject.
	/// </summary>
	IDisposable Impersonate(ContentSubject subject);
}
