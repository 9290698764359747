/*
 * Decides which browser session a pending agent dialog may be replayed to. Screenshot and DOM
 * captures count as automatic: they replay only to the session in TargetSessionId, which
 * TryAssignAutomaticDialogToSession stamps on them. Any dialog with a parseable target goes to
 * that session alone.
 */
using System;
using Ixrovik.Models;

namespace Ixrovik.Ai
{
    public static class BrowserBoundCaptureRouting
    {
        public static bool IsAutomaticDialogType(string dialogType)
        {
            // Case-insensitive; a null type matches neither name, so it is not automatic.
            return string.Equals(dialogType, "capture-page-screenshot", StringComparison.OrdinalIgnoreCase)
                || string.Equals(dialogType, "capture-page-dom", StringComparison.OrdinalIgnoreCase);
        }

        public static bool ShouldReplayPendingDialogToSession(AgentDialogRequest request, Guid sessionId)
        {
            if (request == null)
            {
                return false;
            }

            if (Guid.TryParse(request.TargetSessionId, out var targetSessionId))
            {
                return targetSessionId == sessionId;
            }

            // With no parseable target, automatic captures are held back and other dialogs replay
            // to any session.
            return !IsAutomaticDialogType(request.DialogType);
        }

        public static bool TryAssignAutomaticDialogToSession(AgentDialogRequest request, Guid sessionId)
        {
            if (request == null || !IsAutomaticDialogType(request.DialogType))
            {
                return false;
            }

            request.TargetSessionId = sessionId.ToString("D");
            return true;
        }
    }
}
