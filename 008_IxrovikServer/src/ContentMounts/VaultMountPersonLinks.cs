using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Integrations.Kit;
using Ixrovik.Users;

namespace Ixrovik.Server.ContentMounts;

// ============================================================================
// VaultMountPersonLinks
//
// A person's linked credentials for a mount, as the token vault holds them,
// read from inside the process. A fault while asking the vault is logged and
// answered as an unavailable link rather than thrown at the caller.
// ============================================================================
public sealed class VaultMountPersonLinks : IMountPersonLinks
{
    private readonly IServiceProvider _services;
    private readonly ILogger _logger;
    private readonly string _provider;

    public VaultMountPersonLinks(IServiceProvider services, ILogger logger, string provider)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);

        _provider = provider;
    }

    public MountPersonLink LinkOf(string scope, ActingSubject person)
    {
        ArgumentNullException.ThrowIfNull(person);

        // Only a caller whose subject id is a user id can have a linked
        // credential; anything else is answered as not linked without asking.
        if (person.Kind != ActingSubjectKind.Person || !Guid.TryParse(person.SubjectId, out var person_id)
            || string.IsNullOrWhiteSpace(scope))
            return MountPersonLink.NotLinked;

        try
        {
            // The token source is resolved on every call, not in the constructor. A missing
            // registration then shows up inside the try and is reported as Unavailable rather than
            // failing construction.
            var tokens = _services.GetRequiredService<ILinkedCmsTokenSource>();

            // The scope is passed for both halves of the key.
            var stored = tokens.TryGetToken(_provider, scope, scope, person);

            switch (stored.Status)
            {
                case LinkedTokenStatus.Linked:
                    // A Found answer with no credential id or no token can't be used. It is logged
                    // and reported as Unavailable, not as NotLinked.
                    if (stored.CredentialId is { } credential_id && !string.IsNullOrWhiteSpace(stored.Token))
                        return MountPersonLink.Linked(credential_id, stored.Token!);

                    _logger.LogError(
                        "The vault answered subject {SubjectId}'s {Provider} link for {Scope} without its id or user.",
                        person_id, _provider, scope);

                    return MountPersonLink.Unavailable;

                case LinkedTokenStatus.Unavailable:
                    // The vault could not be asked and no credential was looked up,
                    // which is not the subject SAYING it has none.
                    return MountPersonLink.Unavailable;

                // Every other status, including any added in future, is treated as no link.
                default:
                    return MountPersonLink.NotLinked;
            }
        }
        catch (Exception ex)
        {
            // A vault that is misconfigured or unreachable must not turn the
            // mount read into a fault.
            _logger.LogError(ex,
                "The {Provider} link of subject {SubjectId} for {Scope} could not be read.",
                _provider, person_id, scope);

            return MountPersonLink.Unavailable;
        }
    }

    public async Task<LinkedPeopleLookup> PeopleLinkedToAsync(
        string scope, string user, CancellationToken cancellationToken)
    {
        // A blank scope or user returns None without asking the vault.
        if (string.IsNullOrWhiteSpace(scope) || string.IsNullOrWhiteSpace(user))
            return LinkedPeopleLookup.None;

        try
        {
            var tokens = _services.GetRequiredService<ILinkedCmsTokenSource>();

            // The user is trimmed before the lookup so that surrounding whitespace does not cause
            // a miss.
            return await tokens
                .PeopleLinkedToAsync(_provider, scope, user.Trim(), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex,
                "The people linked to a {Provider} user of {Scope} could not be read.",
                _provider, scope);

            return LinkedPeopleLookup.Unavailable;
        }
    }
}
