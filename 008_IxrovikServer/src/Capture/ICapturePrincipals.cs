using System.Security.Claims;

namespace Ixrovik.Server.Capture;

/// <summary>Builds the principal of a subject for a capture.</summary>
internal interface ICapturePrincipals
{
    /// <summary>
    /// The security stamp is passed along with the id so the principal is built for that stamp of
    /// the subject.
    /// </summary>
    Task<ClaimsPrincipal> PrincipalOfAsync(
        Guid subjectId,
        Guid securityStamp,
        CancellationToken cancellationToken);
}
