using System.Collections.Concurrent;
using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Preview;
using Ixrovik.Contentful.Reader;
using Ixrovik.Extensions.GraphQL;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// The Contentful mount's GraphQL endpoint: queries ride the mount's <b>own</b> Preview
/// CDA key — its practical scope is preview — at
/// <c>https://graphql.contentful.com/content/v1/spaces/{spaceId}/environments/{environmentId}</c>,
/// query-only (mutations are not accepted). The space administrator is <i>required, and
/// checked on the reader's own behalf</i>. Contentful's GraphQL additionally accepts no
/// personal token and its credentials are API-key only — so no token is ever sent: the
/// administrator check acts in the read's name against the CMA (<see cref="CmaRequestMode.AsPerson"/>),
/// a read against <i>this mount</i> refuses unless the check resolved
/// true, and the query then runs with the mount's key like any read the mount serves. Used
/// only in an already-validated, currently-reachable context; not a DI registration.
/// </summary>
/// <remarks>
/// Contentful has no query of the Entry API's shape, so the base item the prefilled query
/// selects is resolved in the same place as everything else Contentful — an entry by
/// <c>sys.id</c>, else an asset. No query rewriting: the request body passes through
/// verbatim for any document, as Contentful requires.
/// </remarks>
internal sealed class ContentfulGraphQL : IGraphQLExtension
{
    /// <summary>The endpoint's display name.</summary>
    internal const string EndpointName = "Contentful GraphQL Content API";

    /// <summary>How this endpoint's queries are credentialed.</summary>
    internal const string CredentialWords = "Runs with the space's preview key (you are a space admin)";

    /// <summary>The reader-facing refusal when the linked account is not the mount's space administrator — a named, final answer (no custom role reads as administrator).</summary>
    internal const string NotAdminWords = "Contentful's GraphQL accepts no personal token; available to space admins (their queries run with the space's preview key).";

    /// <summary>The reader-facing refusal when the mount holds no preview key (its key-bearing app credential was cleared externally).</summary>
    internal const string NoKeyWords = "This Contentful mount's settings hold no Content Preview API key, so its GraphQL API cannot be queried.";

    /// <summary>Refusal when a named credential reads the mount — Contentful's GraphQL API is preview scope only, and this mount's preview scope is already served by its own Contentful app.</summary>
    internal const string ServiceMountWords = "Contentful's GraphQL accepts no personal token; available to space admins, whose role is read with their own linked Contentful account — this mount reads with its service credential and has none of yours.";

    /// <summary>How long an administrator answer is reused before the next read re-checks the CMA.</summary>
    internal static readonly TimeSpan AdminFreshness = TimeSpan.FromMinutes(5);

    /// <summary>The reader-facing refusal when no fresh administrator check could run.</summary>
    internal const string AdminUnknownWords = "Contentful did not confirm your space Admin role just now, so the GraphQL API is not queried; try again shortly.";

    /// <summary>The reader-facing refusal when nobody is signed in at all.</summary>
    internal const string NotAPersonWords = "Contentful's GraphQL panel serves a signed-in person only.";

    /// <summary>The reader-facing refusal when Contentful's GraphQL API could not be reached.</summary>
    internal const string UnreachableWords = "Contentful's GraphQL API could not be reached; nothing was answered.";

    /// <summary>
    /// The store name this endpoint answers for; items from any other store get no endpoint (null)
    /// and a 404 on query.
    /// </summary>
    private readonly string _storeId;
    private readonly ContentfulItemProvider _provider;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Administrator answers keyed by the person's subject id, compared ordinally. Each entry keeps
    /// when it was checked, so an entry older than AdminFreshness is ignored and re-checked rather
    /// than trusted.
    /// </summary>
    private readonly ConcurrentDictionary<string, (bool IsAdmin, DateTimeOffset CheckedAt)> _admins =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The clock is injectable so freshness can be tested; without one it defaults to UTC now.
    /// </summary>
    internal ContentfulGraphQL(string storeId, ContentfulItemProvider provider, Func<DateTimeOffset>? now = null)
    {
        if (string.IsNullOrWhiteSpace(storeId))
        {
            throw new ArgumentException("A GraphQL endpoint belongs to one named store.", nameof(storeId));
        }

        _storeId = storeId;
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<GraphQLEndpoint?> EndpointAsync(
        ContentRef item,
        ActingSubject? person,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        // A foreign store returns null rather than a refusal, so another extension can answer for
        // that item.
        if (!string.Equals(item.StoreId, _storeId, StringComparison.Ordinal))
        {
            return null;
        }

        // The URL is the mount's configured URL, echoed verbatim — recomputed per call
        // so a settings change shows on the very next open.
        var address = ContentfulPreviewApiClient.GraphQLAddress(_provider.Options).AbsoluteUri;
        // The gate runs before the base-item lookup, so a refused reader never causes a sys.id
        // resolution.
        var refusal = await RefusalForAsync(person, cancellationToken).ConfigureAwait(false);
        if (refusal is not null)
        {
            return GraphQLEndpoint.Refused(EndpointName, address, item.Locale, drafts: true, CredentialWords, refusal);
        }

        var baseItemQuery = await BaseItemQueryAsync(item, cancellationToken).ConfigureAwait(false);
        return GraphQLEndpoint.Open(EndpointName, address, item.Locale, drafts: true, CredentialWords, baseItemQuery);
    }

    public async Task<GraphQLAnswer> QueryAsync(
        ContentRef item,
        string query,
        ActingSubject? person,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!string.Equals(item.StoreId, _storeId, StringComparison.Ordinal))
        {
            return GraphQLAnswer.Refused(404, $"This GraphQL endpoint answers store '{_storeId}' only.");
        }

        // Empty or whitespace queries are refused with 400 before the gate, so they never spend an
        // administrator check.
        if (string.IsNullOrWhiteSpace(query))
        {
            return GraphQLAnswer.Refused(400, "The request carries no query.");
        }

        // The gate sits before the network. The document rides uninspected: Contentful
        // refuses mutations itself.
        var refusal = await RefusalForAsync(person, cancellationToken).ConfigureAwait(false);
        if (refusal is not null)
        {
            return GraphQLAnswer.Refused(403, refusal);
        }

        ContentfulPreviewApiAnswer answer;
        // Only transport failures and timeouts become 502. A cancellation the caller asked for is
        // rethrown, not reported as unreachable.
        try
        {
            answer = await _provider.SpacePreviewApi.PostGraphQLAsync(query, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when ((error is HttpRequestException or TaskCanceledException) &&
                                      !cancellationToken.IsCancellationRequested)
        {
            return GraphQLAnswer.Refused(502, UnreachableWords);
        }

        var body = answer.Body;
        // A response with no GraphQL body keeps an error status of 400 or above as it is. A
        // success status with no body is reported as 502, so an empty 200 is never relayed as an
        // answer.
        return body is null
            ? GraphQLAnswer.Refused(
                answer.Status >= 400 ? answer.Status : 502,
                $"Contentful's GraphQL API answered HTTP {answer.Status} with no GraphQL document.")
            // Relayed as Contentful sent it — data plus errors; a denied field is the API's
            // own. The text re-serializes the parsed document, key order preserved.
            : new GraphQLAnswer(answer.Status, body.ToJsonString());
    }

    /// <summary>The refusal words the reader owes for this signed-in acting subject, or <see langword="null"/> when the acting subject may read.</summary>
    private async Task<string?> RefusalForAsync(ActingSubject? person, CancellationToken cancellationToken)
    {
        // A service actor is not a person: the role check reads with the linked account
        // and would otherwise query as the wrong user.
        if (person is null || person.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(person.SubjectId))
        {
            // Null, a non-person actor, or a blank subject id all refuse the same way, since the
            // cache key and the linked-account check both need a real person id.
            return NotAPersonWords;
        }

        // Contentful's GraphQL accepts no personal token — and its credentials are
        // API-key only, so no token is sent at all. The gate is therefore real without a
        // credential: the space administrator is required, and checking it acts in the
        // reader's name against the CMA.
        //
        // Gated on the mount being person-read at all, BEFORE any credential is touched:
        // the service credential must never be spent on the role of somebody whose
        // queries run under the mount's own key.
        if (!_provider.ReadsAsPerson)
        {
            return ServiceMountWords;
        }

        // The key is checked before the role lookup, so a mount that cannot query never makes a
        // CMA call.
        var preview = _provider.SpacePreviewApi;
        if (preview is null || !preview.HasKey)
        {
            return NoKeyWords;
        }

        // A person without a linked account has no check to run at all.
        var unlinked = _provider.LinkedReadRefusalFor(person);
        if (unlinked is not null)
        {
            return unlinked;
        }

        // An answer is reused briefly: one CMA GET per person each few minutes, never one
        // per click. An undetermined answer is not cached.
        if (_admins.TryGetValue(person.SubjectId, out var cached) &&
            _now() - cached.CheckedAt < AdminFreshness)
        {
            // Both yes and no answers are cached, so a non-admin is also spared repeated CMA calls
            // for five minutes.
            return cached.IsAdmin ? null : NotAdminWords;
        }

        var gateway = _provider.CmaGateway;
        if (gateway is null)
        {
            return AdminUnknownWords;
        }

        bool? isAdmin;
        try
        {
            isAdmin = await gateway.SpaceAdministratorAsync(
                    cancellationToken,
                    CmaCallContext.PersonOnly(person))
                .ConfigureAwait(false);
        }
        catch (ContentOperationRefusedException error)
        {
            // The privacy refusal names the disclosure sentence.
            return error.Message;
        }
        catch (CmaUnauthorizedException)
        {
            // A rejected linked account drops any cached answer, so a stale "admin" cannot outlive
            // the rejected link.
            _admins.TryRemove(person.SubjectId, out _);
            return $"Contentful rejected your linked account for space {_provider.Options.SpaceId}; link it again under Settings → Personal → Connected Accounts.";
        }
        catch (Exception error) when ((error is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException) &&
                                      !cancellationToken.IsCancellationRequested)
        {
            return AdminUnknownWords;
        }

        // An undetermined (null) answer clears the cache rather than storing a guess.
        if (isAdmin is not { } confirmed)
        {
            _admins.TryRemove(person.SubjectId, out _);
            return AdminUnknownWords;
        }

        // Written only after a definite answer, and stamped with the time the check finished.
        _admins[person.SubjectId] = (confirmed, _now());
        return confirmed ? null : NotAdminWords;
    }

    /// <summary>The base item's own QBE, or the bare introspection query when Contentful holds no such item (a page that has not been synced yet still shows the tab).</summary>
    private async Task<string> BaseItemQueryAsync(ContentRef item, CancellationToken cancellationToken)
    {
        var sysId = await _provider.SysIdOfAsync(item.ItemId, cancellationToken).ConfigureAwait(false);
        // Locale and id are JSON-serialized so they land in the query as quoted, escaped GraphQL
        // string literals.
        var locale = JsonSerializer.Serialize(item.Locale);
        // With no known sys.id, a minimal valid query is still returned, so the tab opens instead
        // of failing.
        if (sysId is not { } found)
        {
            return "query BaseItem {\n"
                + $"  # No Contentful sys.id is known for item {item.ItemId}.\n"
                + "  __typename\n"
                + "}";
        }

        var (isAsset, entryId) = found;
        var id = JsonSerializer.Serialize(entryId);
        return isAsset
            ? "query BaseItem {\n"
              + $"  asset(id: {id}, locale: {locale}, preview: true) {{\n"
              + "    __typename\n"
              + "    sys { id publishedVersion }\n"
              + "    title\n"
              + "    url\n"
              + "  }\n"
              + "}"
            : "query BaseItem {\n"
              + $"  entryCollection(where: {{ sys: {{ id: {id} }} }}, locale: {locale}, preview: true, limit: 1) {{\n"
              + "    items {\n"
              + "      __typename\n"
              + "      sys { id publishedVersion }\n"
              + "    }\n"
              + "  }\n"
              + "}";
    }
}
