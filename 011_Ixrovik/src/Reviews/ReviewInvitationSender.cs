/*
 * Picks the invitation sender address and returns it in MailAddress's canonical form. A missing or
 * malformed address becomes an InvalidOperationException that points to the settings.
 */
using System;
using System.Net.Mail;

namespace Ixrovik.Reviews;

/// <summary>Resolves and validates the single SMTP identity for all review invitations.</summary>
internal static class ReviewInvitationSender
{
    internal static string Resolve(string configuredSender, string explicitSender = null)
    {
        // The explicit sender is only a fallback, used when the configured value is blank.
        var candidate = string.IsNullOrWhiteSpace(configuredSender) ? explicitSender : configuredSender;
        if (string.IsNullOrWhiteSpace(candidate))
            throw new InvalidOperationException("Set the sender address in Settings > Reviews to an address verified by your SMTP provider before sending invitations.");
        try
        {
            return new MailAddress(candidate.Trim()).ToString();
        }
        catch (FormatException ex)
        {
            throw new InvalidOperationException("The review invitation sender address is invalid. Set the sender address in Settings > Reviews to an address verified by your SMTP provider.", ex);
        }
    }
}
