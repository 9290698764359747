/*
 * Declares one async call that returns a runtime user record for an issuer and external subject.
 * The name, display name and email are optional hints, and allowProvisioning is passed to the
 * implementation as a flag.
 */
namespace Ixrovik.Server.Security;

internal interface IExternalUserProvisioner
{
    Task<RuntimeUserRecord> GetOrProvisionExternalUserAsync(
        string issuer,
        string externalSubject,
        string? suggestedUserName,
        string? displayName,
        string? email,
        bool allowProvisioning,
        CancellationToken cancellationToken = default);
}
