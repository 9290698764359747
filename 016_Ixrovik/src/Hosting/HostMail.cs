using System;
using System.Net.Mail;

namespace Ixrovik.Hosting
{
    /// <summary>
    /// The sender the host mails through. Until a host installs one, sending fails.
    /// </summary>
    public static class HostMail
    {
        private static IMailSender _sender = NoMailSender.Instance;

        /// <summary>
        /// The installed mail sender; never null.
        /// </summary>
        public static IMailSender Sender
        {
            get { return _sender; }
            // Assigning null puts back the refusing sender.
            set { _sender = value ?? NoMailSender.Instance; }
        }

        /// <summary>
        /// Sends the message through the installed sender.
        /// </summary>
        public static void Send(MailMessage message)
        {
            // A null message is refused here even when no sender is installed.
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            Sender.Send(message);
        }

        /// <summary>
        /// The sender used until a host installs one; it refuses every message.
        /// </summary>
        private sealed class NoMailSender : IMailSender
        {
            public static readonly NoMailSender Instance = new NoMailSender();

            public void Send(MailMessage message)
            {
                // Fails loudly so a missing mail transport is not mistaken for a sent message.
                throw new InvalidOperationException(
                    "This host has no mail sender installed; configure the platform's mail transport.");
            }
        }
    }
}
