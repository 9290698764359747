using Microsoft.Extensions.Logging;

namespace Ixrovik.Server.Security
{
    /// <summary>
    /// Records a sign-in as the account's last sign-in; a failure to record it only logs a warning.
    /// </summary>
    internal static class SignInRecording
    {
        /// <summary>
        /// A null recorder means recording is skipped. No cancellation token is passed, so
        /// recording is not cut short by a cancelled request.
        /// </summary>
        public static async System.Threading.Tasks.Task RecordAsync(ISignInRecorder recorder, System.Guid subjectId, ILogger logger)
        {
            if (recorder is null)
            {
                return;
            }

            try
            {
                await recorder.RecordSignInAsync(subjectId, System.Threading.CancellationToken.None).ConfigureAwait(false);
            }
            catch (System.Exception exception)
            {
                // Every exception is swallowed here so that failing to record the sign-in never
                // fails the sign-in itself.
                logger.LogWarning(exception, "The sign-in of {SubjectId} was not recorded as its last sign-in.", subjectId);
            }
        }
    }
}
