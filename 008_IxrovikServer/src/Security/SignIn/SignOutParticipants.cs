using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Server.Security.SignIn;

/// <summary>
///  Composes every registered <see cref="ISignOutParticipant"/> for the one sign-out —
///  the shared <em>before signing out</em> step (see <c>CmsConnector\Connecting\Sign-out
///  participants.md</c>) — fire-and-forget: a participant that fails is logged and
///  skipped, and the sign-out goes through either way. A step may need to see the
///  verified claim (the back-channel announcement of the users given up, the dropping
///  of those people's stored sign-ins), so this must run BEFORE the session is destroyed.
/// </summary>
internal static class SignOutParticipants
{
    public static async Task RunAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Without a parsable, non-empty subject id there is no verified claim to end, so no
        // participant runs and the sign-out goes on untouched.
        if (!Guid.TryParse(context.User.FindFirst("ixrovik:subject_id")?.Value, out var subjectId)
            || subjectId == Guid.Empty)
        {
            return;
        }

        var logger = context.RequestServices.GetRequiredService<ILoggerFactory>()
                            .CreateLogger(typeof(SignOutParticipants).FullName!);

        IReadOnlyList<ISignOutParticipant> participants;
        try
        {
            // The participants are materialized up front, so a resolution failure is caught here
            // rather than in the middle of the loop after some steps have already run.
            participants = [.. context.RequestServices.GetServices<ISignOutParticipant>()];
        }
        catch (Exception exception)
        {
            // A composition failure (a participant with an unsatisfiable dependency) is
            // absorbed the same way a step failure is — the user's request still succeeds.
            logger.LogError(exception, "The sign-out steps could not be composed for subject {SubjectId}; the sign-out continues.", subjectId);
            return;
        }

        var request = new SignOutRequest(subjectId, context.User.Identity?.AuthenticationType);

        foreach (var participant in participants)
        {
            try
            {
                // CancellationToken.None stops an aborted request from cutting a step short, so
                // each participant is still given its chance to finish.
                await participant.SigningOutAsync(request, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // A failing participant is logged by its type name, and the loop moves on to the
                // rest, so one faulty step never blocks the others or the sign-out.
                logger.LogError(exception, "A sign-out step ({Participant}) failed for subject {SubjectId}; the sign-out continues.", participant.GetType().Name, subjectId);
            }
        }
    }
}
