/*
 * Declares one async hook that takes a SignOutRequest and a cancellation token.
 */
namespace Ixrovik.Server.Security.SignIn;

public interface ISignOutParticipant
{
    Task SigningOutAsync(
        SignOutRequest request,
        CancellationToken cancellationToken);
}
