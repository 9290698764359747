using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Mounts;

namespace Ixrovik.Extensions.Attribution;

/// <summary>
/// How the projection store reaches the owner (turn-extensibility.md §7.4): through a grant the
/// owner gave the external account, or toward the one credential the operator declared. The two
/// never mix on one store.
/// </summary>
public enum ProjectionAccessMode
{
    /// <summary>Through a <see cref="LinkedIdentity"/> to the owner's own external account.</summary>
    LinkedAccount,

    /// <summary>Through viewer-held material, toward the declared credential (§11.1).</summary>
    ServiceGrant
}
