using Ixrovik.DependencyInjection;

namespace Ixrovik.Security;

/// <summary>
/// The host's record of the live browser sign-in, where the host registers one.
/// </summary>
public static class HostSignInTickets
{
    /// <summary>
    /// Resolved on every access; null when no provider is installed or the host registers no
    /// ticket.
    /// </summary>
    public static IHostSignInTicket Current
        => ServiceLocator.ServiceProvider?.GetService(typeof(IHostSignInTicket)) as IHostSignInTicket;
}
