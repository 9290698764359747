/*
 * Async sink that marks a linked CMS credential, identified by a long id, as broken with a reason
 * or as validated.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Users;

public interface ILinkedCmsTokenHealthSink
{
	Task MarkBrokenAsync(
		long credentialId,
		string reason,
		CancellationToken cancellationToken = default);
	Task MarkValidatedAsync(
		long credentialId,
		CancellationToken cancellationToken = default);
}
