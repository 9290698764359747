using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Preview.Protocol.ReviewScopes;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// Набор зависимостей для одного magnolia-store.
/// <see cref="ReviewUser"/> и <see cref="ReviewScopeKey"/> задаются вместе.
/// </summary>
public sealed record MagnoliaStoreSetup
{
    /// <summary>Mount-отображение.</summary>
    public required MountIdentity Mount { get; init; }

    /// <summary>Имя magnolia-store — второй идентификатор вместе с <see cref="Mount"/>.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// Installation, client and issued-id rows are required; the record cannot be created without
    /// them, unlike the optional members below.
    /// </summary>
    public required MagnoliaInstallation Installation { get; init; }
    public required ConnectorClient Client { get; init; }
    public required IIssuedIdRows IssuedIds { get; init; }

    /// <summary>Позиции журнала изменений; может отсутствовать.</summary>
    public IChangeLogPositions? ChangeLogPositions { get; init; }

    /// <summary>Внешний base URI provider-а.</summary>
    public Uri? PublicBaseUri { get; init; }

    /// <summary>Реестр внутренних ссылок Magnolia.</summary>
    public IMountPersonLinks? PersonLinks { get; init; }

    /// <summary>
    /// Optional; a null here leaves the choice of clock to whoever consumes this setup.
    /// </summary>
    public TimeProvider? Time { get; init; }
    /// <summary>
    /// Optional local write journal; null is allowed by the type.
    /// </summary>
    public ILocalWriteJournal? WriteJournal { get; init; }

    /// <summary>Сервисный login, от имени которого provider рисует черновик view; применяется вместе с <see cref="ReviewScopeKey"/>.</summary>
    public string? ReviewUser { get; init; }

    /// <summary>Ключ подписи review-scope; задается вместе с <see cref="ReviewUser"/>.</summary>
    public Func<ReviewScopeSigningKey>? ReviewScopeKey { get; init; }

    /// <summary>
    /// Optional; the record does not require a logger to be supplied.
    /// </summary>
    public ILogger? Logger { get; init; }
}
