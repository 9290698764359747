using Microsoft.Extensions.Logging;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Preview.Protocol.ReviewScopes;

namespace Ixrovik.Typo3.Contracts;

/// <summary>Everything the TYPO3 store assembly borrows from the host, in one value.</summary>
/// <remarks>
///     Only the mount, its name, the installation, the connection and the issued ids are
///     required; the other values may be left out.
/// </remarks>
public sealed record Typo3StoreSetup
{
    /// <summary>The mounted source the store serves.</summary>
    public required MountIdentity Mount { get; init; }

    /// <summary>The management name of the mount, on references.</summary>
    public required string Name { get; init; }

    /// <summary>The installation hosting it.</summary>
    public required Typo3Installation Installation { get; init; }

    /// <summary>The authenticated, mount-bound connection.</summary>
    public required ConnectorClient Client { get; init; }

    /// <summary>Remote record ids already issued to local content.</summary>
    public required IIssuedIdRows IssuedIds { get; init; }

    /// <summary>Remote user links.</summary>
    public IMountPersonLinks? PersonLinks { get; init; }

    /// <summary>Resume positions for the change consumer.</summary>
    public IChangeLogPositions? ChangeLogPositions { get; init; }

    /// <summary>Pending changelog records.</summary>
    public IChangeLogInbox? ChangeLogInbox { get; init; }

    /// <summary>The host's outbound-write journal, where local saves are recorded.</summary>
    public ILocalWriteJournal WriteJournal { get; init; }

    /// <summary>Who local changes are attributed to.</summary>
    public string ReviewUser { get; init; }

    /// <summary>The scope-signing key.</summary>
    public Func<ReviewScopeSigningKey> ReviewScopeKey { get; init; }

    /// <summary>Where the store reports what it learns.</summary>
    public ILogger Logger { get; init; }

    /// <summary>The clock.</summary>
    public TimeProvider Time { get; init; }
}
