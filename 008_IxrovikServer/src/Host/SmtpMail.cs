using Microsoft.Extensions.Configuration;
using Ixrovik.Hosting;
using System.Net;
using System.Net.Mail;

namespace Ixrovik.Server.Host;

/// <summary>The configured SMTP smart host, <c>Ixrovik:Mail</c> (Mail S1 -- host config).</summary>
/// <remarks>One SMTP submission service serving both accept surfaces, the network forms <c>SmtpMail</c> and editor mail
/// (ADR-0005). <see cref="Server"/> is unset -- the sink discipline -- so SMTP is off and every mail fails with
/// <see cref="MailTransportUnavailableException"/> until it is set: a development host and the rest of the test tier
/// never need a mail service. <see cref="UserName"/> unset means anonymous submission to a trusted relay; the
/// <c>Mail/SmtpSmartHost</c> settings document (consumed by the transport, S1 (4)) carries the server identity on the
/// same host-level surface as the signing seed -- settings documents carry no host credentials.</remarks>
internal sealed record SmtpMailSettings(string Server, int Port, string? UserName, string? Password, bool UseSsl)
{
    /// <summary>The configuration section: <c>Ixrovik:Mail:Server</c> (set = SMTP enabled), <c>Port</c> (default 587,
    /// the submission port), <c>UserName</c>, <c>Password</c>, <c>UseSsl</c> (default on, the submission norm).
    /// </summary>
    public const string Section = "Ixrovik:Mail";

    /// <summary>Reads the section; <c>null</c> when no server is configured (SMTP disabled). A malformed port or UseSsl
    /// flag throws -- mail delivery depends on it, so a typo is a misconfigured host, not a disabled mail service.</summary>
    public static SmtpMailSettings? FromConfiguration(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var section = configuration.GetSection(Section);

        // A whitespace-only server trims to empty and counts as unset, so SMTP stays disabled
        // rather than failing on connect.
        var server = section["Server"]?.Trim();
        if (string.IsNullOrEmpty(server))
            return null;

        var port = 587;
        var portText = section["Port"];
        // TryParse writes 0 into port on failure, but the throw follows, so the 587 default only
        // survives when Port is absent or empty.
        if (!string.IsNullOrEmpty(portText) && (!int.TryParse(portText, out port) || port is < 1 or > 65535))
            throw new InvalidOperationException(
                $"{Section}:Port must be a port number (1-65535); it is '{portText}'.");

        var useSsl = true;
        var useSslText = section["UseSsl"];
        // Same pattern as the port: an absent flag keeps SSL on, while any text other than true or
        // false (case-insensitive) stops the host.
        if (!string.IsNullOrEmpty(useSslText) && !bool.TryParse(useSslText, out useSsl))
            throw new InvalidOperationException(
                $"{Section}:UseSsl must be true or false; it is '{useSslText}'.");

        // A blank user name becomes null, which the sender reads as anonymous submission; the
        // password is kept as given, untrimmed.
        var userName = section["UserName"]?.Trim();
        return new SmtpMailSettings(
            server,
            port,
            string.IsNullOrEmpty(userName) ? null : userName,
            section["Password"],
            useSsl);
    }

    /// <summary>Discipline: the credential never leaves the host -- the logged and asserted form carries none.</summary>
    public override string ToString() =>
        $"smtp {Server}:{Port} ({(UseSsl ? "ssl" : "no ssl")}, " +
        $"{(UserName is null ? "anonymous" : "authenticated")})";
}

/// <summary><see cref="IMailSender"/> over one short-lived <see cref="SmtpClient"/> per submission -- the same
/// lifetime discipline as the package feed's HTTP clients (<c>PackageFeedSources</c>): connects and disposes per
/// operation, no pooled connection to poison or keep alive across a reconfiguration or a restart.</summary>
/// <remarks>Security fence: the connection is open SMTP to one configured smart host; the message is already fully
/// built (the built-in templates re-encoded through <c>HtmlEncoder</c> at render -- the script-injection fence lives
/// in <c>MailTemplateRenderer</c>); this sender adds no header or body content of its own.</remarks>
internal sealed class SmtpMailSender : IMailSender
{
    public SmtpMailSender(SmtpMailSettings settings)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public SmtpMailSettings Settings { get; }

    public void Send(MailMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // A new client per message, disposed on return, so a changed setting or a dropped
        // connection never outlives one send.
        using var client = new SmtpClient(Settings.Server, Settings.Port)
        {
            EnableSsl = Settings.UseSsl,
        };
        // Credentials are attached only with a user name; a password configured without one is
        // never sent.
        if (Settings.UserName is not null)
            client.Credentials = new NetworkCredential(Settings.UserName, Settings.Password);

        // Synchronous send: the caller's thread blocks for the whole SMTP exchange, and any
        // transport failure propagates to the caller.
        client.Send(message);
    }
}
