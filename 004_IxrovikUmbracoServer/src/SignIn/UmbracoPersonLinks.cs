using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Users;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// The Umbraco provider's <see cref="IUmbracoPersonLinks"/> side (docs/UMBRACO.md ·
/// Verbindung): one vault record read at a time — opening a mount asks for one subject,
/// never a list. A subject without a vault token is answered from its active link record:
/// broken with the record's reason, or not linked.
/// </summary>
internal sealed class UmbracoPersonLinks : IUmbracoPersonLinks
{
    private readonly IServiceProvider _services;
    private readonly ILogger<UmbracoPersonLinks> _logger;

    public UmbracoPersonLinks(IServiceProvider services, ILogger<UmbracoPersonLinks> logger)
    {
        _services = services;
        _logger = logger;
    }

    public UmbracoPersonLink LinkOf(string scope, ActingSubject person)
    {
        ArgumentNullException.ThrowIfNull(person);
        // Only a real subject with a GUID id and a non-blank scope can hold a link; anything else
        // answers not linked without touching the vault.
        if (person.Kind != ActingSubjectKind.Person
            || !Guid.TryParse(person.SubjectId, out var subjectId)
            || string.IsNullOrWhiteSpace(scope))
        {
            return UmbracoPersonLink.NotLinked;
        }

        try
        {
            // Services are resolved per call rather than injected, so this singleton does not hold
            // the vault or link records from construction.
            var vault = _services.GetRequiredService<ILinkedCmsTokenSource>();
            // The scope is passed both as the installation and the resource key, so one
            // installation maps to exactly one vault entry per subject.
            var lookup = vault.TryGetToken(UmbracoSignInScheme.ProviderName, scope, scope, person);
            switch (lookup.Status)
            {
                case LinkedTokenStatus.Linked when lookup.CredentialId is { } credentialId:
                    return UmbracoPersonLink.Linked(credentialId);
                // The guarded Found case above takes every found token with an id; this one sees
                // only those without.
                case LinkedTokenStatus.Linked:
                    // A found token without its credential id cannot be linked to.
                    _logger.LogError(
                        "The vault answered subject {SubjectId}'s Umbraco link for {Scope} without its id.",
                        subjectId, scope);
                    return UmbracoPersonLink.Unavailable;
                case LinkedTokenStatus.Unavailable:
                    return UmbracoPersonLink.Unavailable;
            }

            // Reached only when the vault has no token: the active link record decides between
            // broken, with its reason, and not linked. The synchronous wait keeps the interface
            // synchronous.
            var link = _services.GetRequiredService<IUmbracoLinkRecords>()
                .ActiveLinkAsync(subjectId, scope, CancellationToken.None)
                .GetAwaiter().GetResult();
            // A missing record and a record without a broken reason both answer not linked.
            return link?.BrokenReason is { } reason
                ? UmbracoPersonLink.Broken(reason)
                : UmbracoPersonLink.NotLinked;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "The Umbraco link of subject {SubjectId} for {Scope} could not be read.", subjectId, scope);
            return UmbracoPersonLink.Unavailable;
        }
    }
}
