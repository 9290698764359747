using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Attribution;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// Provider-owned write identity binding: every body write names its actor, and an Umbraco mount
/// changes through a key the signed-in person linked in their own Umbraco account — naming any
/// other key, or none, while <see cref="UmbracoAttribution.LinkedPerson"/> is configured is a
/// named rejection of this provider's schema before any network. The Bearer and the
/// mount's Account auth methods name no author, so they refuse nothing here (the mount owns the
/// identity).
/// </summary>
internal sealed class UmbracoWriteAttribution : IWriteAttributionExtension
{
    private readonly UmbracoMount _mount;

    public UmbracoWriteAttribution(UmbracoMount mount) =>
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));

    /// <inheritdoc />
    public string? WriteRefusalFor(ActingSubject? subject)
    {
        // With any other attribution mode, every subject is admitted here, including a null one.
        if (_mount.Attribution != UmbracoAttribution.LinkedPerson)
        {
            return null; // The mount owns the identity (a machine credential, or the site's one Account).
        }

        // Only a Delegated subject with a non-blank id can be matched to a linked Umbraco key. An
        // application or anonymous subject is refused before any network traffic.
        if (subject == null || subject.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(subject.SubjectId))
        {
            return "Umbraco write refused because the acting identity is unknown. Sign in with a verified account and try again.";
        }

        // The key the current person linked in Umbraco, or the person's named sign-in before any
        // wire traffic.
        return _mount.PersonLinkRefusalFor(subject);
    }
}
