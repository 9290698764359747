using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Contentful.Reader;

namespace Ixrovik.Contentful.Cma;

/// <summary>
/// The route that <see cref="IContentfulScopedReadTransport"/> gives the Precision Reader (ADR-0031),
/// served here from the pooled sessions of <see cref="ICmaGateway"/> (ADR-0030) — the same mechanism the
/// checkpoint reader <see cref="RestContentfulCheckpointReader"/> reaches, never a second one. One
/// instance serves one mount and is built by that mount's reader; nothing here names another mount, so a
/// scoped answer of one mount cannot carry another's identity (ADR-0031).
/// </summary>
internal sealed class ContentfulGatewayScopedReadTransport : IContentfulScopedReadTransport
{
    // The origin addresses are built on. The reader composes a complete address and only its path and
    // query are read back here.
    private static readonly Uri Origin = new("https://cma.mount.invalid");

    /// <summary>
    /// Every read goes through this gateway's pooled sessions; the constructor refuses null so a
    /// transport never exists without one.
    /// </summary>
    private readonly ICmaGateway _gateway;

    // A per-Delivery-client spawn runs on the identity's own session (ADR-0030), which the feature is
    // promised not to widen; a whole-site read spawns on the run's own session (ADR-0028's 2026-05-21
    // amendment), as every baseline spawn already does. The difference is one flag on the call context.
    private readonly bool _personOnly;

    public ContentfulGatewayScopedReadTransport(ICmaGateway gateway, bool personOnly)
    {
        // The flag is fixed for the instance, so every read through it runs on the same kind of
        // session.
        _personOnly = personOnly;
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
    }

    /// <inheritdoc/>
    public Uri Address(CmaReadCallContext context, string collection, string? id,
        IReadOnlyList<KeyValuePair<string, string>> parameters)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(collection);

        // Only the id is escaped here; the collection is placed into the path as given, so callers
        // pass a plain segment such as "entries" or "assets".
        var path = EnvironmentPath(context) + "/" + collection + (id is null ? string.Empty : "/" + Uri.EscapeDataString(id));
        // An empty parameter list gives an empty query, and the address is then built without a
        // "?".
        var query = string.Join('&', parameters.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
        // Only the path and query of the result are read back, so the origin's host never reaches
        // the gateway.
        return new Uri(Origin, query.Length == 0 ? path : path + "?" + query);
    }

    /// <inheritdoc/>
    public Uri Continuation(CmaReadCallContext context, string next)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(next);

        // The cursor's own "next" is a path beginning with the environment's own segment "/spaces/{space}",
        // and is resolved against the origin. A "//" opening is the one spelling that path Uri combining
        // would take for a scheme and host of its own; the environment segment's own check refuses every
        // other spelling of a remote address too.
        if (next.Length == 0 || next[0] != '/' || next.StartsWith("//", StringComparison.Ordinal))
        {
            throw new HttpRequestException("CMA cursor continuation is not a path of this environment.");
        }

        // Because next starts with one "/", the origin's scheme and host are always kept and only
        // the path is taken from the cursor.
        var resolved = new Uri(Origin, next);

        // A continuation outside the environment the reader asked of is refused as the attack it is — a
        // following cursor is never a credential or an address (OWASP A10 SSRF: reject client-supplied
        // addresses, allow-list fixed CMA paths; OWASP A08: what the CMA sent is data until this check
        // passes).
        var mine = EnvironmentPath(context) + "/";
        // The check compares the resolved, dot-segment-normalised path, so a cursor like
        // "/spaces/s/environments/e/../../other" is judged by where it lands.
        var reaches = resolved.AbsolutePath.StartsWith(mine + "entries", StringComparison.Ordinal)
            || resolved.AbsolutePath.StartsWith(mine + "assets", StringComparison.Ordinal);
        if (!reaches)
        {
            throw new HttpRequestException("CMA cursor continuation is not a path of this environment.");
        }

        return resolved;
    }

    /// <inheritdoc/>
    public async Task<ContentfulReadAnswer> ReadAsync(CmaReadCallContext context, Uri address,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(address);

        // The trailing "/" keeps environment "e" from matching a path under environment "e2".
        var mine = EnvironmentPath(context) + "/";
        if (!address.AbsolutePath.StartsWith(mine, StringComparison.Ordinal))
        {
            throw new ArgumentException("A scoped read names an address of its own mount's environment only.", nameof(address));
        }

        // Segments are unescaped after splitting, so an id holding an escaped "/" stays one
        // segment.
        var segments = address.AbsolutePath.Substring(mine.Length)
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString)
            .ToArray();
        // Allows "entries" or "entries/{id}" only; a bare environment path or anything deeper is
        // refused.
        if (segments.Length is > 2 or 0)
        {
            throw new ArgumentException("Not a collection or resource of the environment.", nameof(address));
        }

        var collection = segments[0];
        // A parameter without "=" becomes a key with an empty value, the reverse of how Address
        // writes one.
        var parameters = address.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .Select(pair => new KeyValuePair<string, string>(Uri.UnescapeDataString(pair[0]),
                pair.Length == 2 ? Uri.UnescapeDataString(pair[1]) : string.Empty))
            .ToList();
        // Only "assets" reads as an asset link; every other collection name reads as a snapshot.
        var read = new CmaDocumentRead(collection, segments.Length == 2 ? segments[1] : null, parameters,
            collection == "assets" ? CmaOperation.AssetRead : CmaOperation.EntryRead);

        // The gateway holds the one pooled session the client of this mount runs on (ADR-0030), every
        // call through it is governed and costed like every other (ADR-0028); a missing document becomes
        // null, a refused call is told as forbidden, and an answer over the cached quota — the 400
        // "Response size too big" the CMS gives a page wider than its cache allows — is told apart from a
        // malformed address so a caller's re-planning step can tell its cause.
        var callContext = _personOnly ? CmaCallContext.PersonOnly(context.Subject) : new CmaCallContext(context.Subject);
        try
        {
            var document = await _gateway.ReadDocumentAsync(read, cancellationToken, callContext)
                .ConfigureAwait(false);
            // A null document is the gateway's way of saying missing, and maps to NotFound rather
            // than an error.
            return document is null
                ? new ContentfulReadAnswer(ContentfulReadStatus.NotFound)
                : new ContentfulReadAnswer(ContentfulReadStatus.Found, document);
        }
        catch (CmaForbiddenException)
        {
            return new ContentfulReadAnswer(ContentfulReadStatus.Forbidden);
        }
        catch (HttpRequestException error) when (error.StatusCode == HttpStatusCode.BadRequest
            && error.Message.Contains("Response size too big", StringComparison.OrdinalIgnoreCase))
        {
            return new ContentfulReadAnswer(ContentfulReadStatus.TooLarge);
        }
    }

    /// <summary>
    /// Both ids are escaped, so a space or environment id holding "/" cannot add a path segment.
    /// </summary>
    private static string EnvironmentPath(CmaReadCallContext context)
        => "/spaces/" + Uri.EscapeDataString(context.Mount.SpaceId)
            + "/environments/" + Uri.EscapeDataString(context.Mount.EnvironmentId);
}
