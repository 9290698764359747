/*
 * Exposes the current ActingSubject through one property.
 */
using Ixrovik.Content;

namespace Ixrovik.Users;

public interface IActingSubjectAccessor
{
	ActingSubject Current { get; }
}
