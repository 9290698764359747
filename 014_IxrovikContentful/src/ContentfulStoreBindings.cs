/*
 * Turns a configured Contentful space and environment into a binding with one stable store
 * identity. A Concrete environment is trusted as given, while an alias is looked up once through
 * the management API. The binding can also yield a validator that looks the alias up again before
 * later work and refuses for good once the target has moved. The StoreId then gives the media
 * spool its directory path as versioned hex segments. Per-space thumbnail rows are mapped to sized
 * image addresses through a space snapshot's asset files.
 */
using Ixrovik.Content;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Ixrovik.Contentful;

/// <summary>
/// RequestedEnvironment keeps the configured name, which may be an alias, and ConcreteEnvironmentId
/// keeps what it resolved to; only the concrete ID goes into StoreId.
/// </summary>
public sealed record ContentfulStoreBinding(string SpaceId, string RequestedEnvironment, string ConcreteEnvironmentId)
{
    /// <summary>
    /// Set only by ResolveAsync in Alias mode, and CreateActiveValidator returns null when it is
    /// false.
    /// </summary>
    public bool RequiresActiveAliasValidation { get; init; }

    // Exactly one concrete Contentful environment per identity. A redundant alias or a
    // second mount must never create a second ID generator, write queue, or media spool.
    public string StoreId => "contentful:" + Uri.EscapeDataString(SpaceId) + "/" + Uri.EscapeDataString(ConcreteEnvironmentId);

    /// <summary>
    /// Example: SpaceId "s1" with alias "master" pointing at "prod-2" yields ("s1", "master",
    /// "prod-2") and StoreId "contentful:s1/prod-2"; in Concrete mode no request is made and the
    /// environment is used as written.
    /// </summary>
    public static async Task<ContentfulStoreBinding> ResolveAsync(
        ContentfulOptions options,
        IContentfulEnvironmentAliasResolver? aliases = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(options.SpaceId) || string.IsNullOrWhiteSpace(options.Environment))
        {
            throw new InvalidOperationException("Contentful space and environment are required for stable store routing.");
        }

        // Checked before any token or network use, so a misconfigured mount fails without
        // contacting Contentful.
        if (options.EnvironmentBindingMode == ContentfulEnvironmentBindingMode.Unspecified)
        {
            // Aliases can repoint, and writing through a moving target is incompatible
            // with a stable identity, so the binding mode must be chosen explicitly.
            throw new ContentfulStoreBindingException("Set Contentful:EnvironmentBindingMode to Concrete for an explicitly verified environment, or Alias with a configured service management token. No stable store identity has been published.");
        }

        var resolved = options.Environment;
        if (options.EnvironmentBindingMode == ContentfulEnvironmentBindingMode.Alias)
        {
            if (string.IsNullOrWhiteSpace(options.ManagementToken))
            {
                throw new ContentfulStoreBindingException("Contentful alias binding requires a configured service management token; background binding never borrows a linked user's credential. Use an explicitly verified Concrete environment instead.");
            }
            // Without an injected resolver, the default one builds and disposes its own HttpClient
            // on each call.
            var resolver = aliases ?? new ContentfulEnvironmentAliasResolver();
            resolved = await resolver.ResolveAsync(options, cancellationToken).ConfigureAwait(false);
        }
        else if (options.EnvironmentBindingMode != ContentfulEnvironmentBindingMode.Concrete)
        {
            // Guards enum values other than the three handled here.
            throw new ArgumentOutOfRangeException(nameof(options.EnvironmentBindingMode));
        }
        // Environment was already checked non-blank above, so this only catches a blank answer
        // from an alias resolver.
        if (string.IsNullOrWhiteSpace(resolved))
        {
            throw new InvalidOperationException("Contentful did not return a concrete environment target.");
        }
        return new ContentfulStoreBinding(options.SpaceId, options.Environment, resolved)
        {
            RequiresActiveAliasValidation = options.EnvironmentBindingMode == ContentfulEnvironmentBindingMode.Alias,
        };
    }

    /// <summary>
    /// The validator asks about the same alias name the binding was made from, but it takes the
    /// token and API base URL from the configured options passed now, not from resolve time.
    /// </summary>
    public static Func<CancellationToken, Task>? CreateActiveValidator(ContentfulOptions configured, ContentfulStoreBinding binding, IContentfulEnvironmentAliasResolver? resolver = null)
    {
        if (!binding.RequiresActiveAliasValidation) return null;
        var options = new ContentfulOptions
        {
            SpaceId = binding.SpaceId,
            Environment = binding.RequestedEnvironment,
            EnvironmentBindingMode = ContentfulEnvironmentBindingMode.Alias,
            ManagementToken = configured.ManagementToken,
            ManagementApiBaseUrl = configured.ManagementApiBaseUrl,
        };
        // A binding that needs validation gets no validator without a token; the throw happens at
        // creation, not on the first call.
        if (string.IsNullOrWhiteSpace(options.ManagementToken))
        {
            throw new ContentfulStoreBindingException("Alias validation requires the configured service management credential.");
        }
        var aliases = resolver ?? new ContentfulEnvironmentAliasResolver();
        // Once the alias is seen pointing elsewhere, the validator is latched and
        // every later call is refused without asking the server again.
        var invalidated = 0;
        return async ct =>
        {
            // Checking before the request avoids a server round trip once the latch is set.
            if (Volatile.Read(ref invalidated) != 0) throw ContentfulStoreBindingConflictException();
            var current = await aliases.ResolveAsync(options, ct).ConfigureAwait(false);
            // Checking again after the await catches a latch set by a concurrent call while this
            // one waited, so that call's mismatch stays decisive even if this lookup answered the
            // old target.
            if (Volatile.Read(ref invalidated) != 0) throw ContentfulStoreBindingConflictException();
            if (!string.Equals(current, binding.ConcreteEnvironmentId, StringComparison.Ordinal))
            {
                // The latch is never reset, so even if the alias later points back, this validator
                // keeps refusing until the mount is reloaded.
                Interlocked.Exchange(ref invalidated, 1);
                throw ContentfulStoreBindingConflictException();
            }
        };
    }

    /// <summary>
    /// A new exception is built on each refusal, always with reason Conflict.
    /// </summary>
    internal static ContentOperationRefusedException ContentfulStoreBindingConflictException()
        => new(
            ContentOperationRefusalReason.Conflict,
            "The Contentful environment alias changed target. Reload the mount; this retained generation will not follow it or write its old target.");
}

public sealed class ContentfulEnvironmentAliasResolver : IContentfulEnvironmentAliasResolver
{
    private readonly HttpClient? _client;
    /// <summary>
    /// When a client is injected it is not disposed here, and its BaseAddress takes precedence over
    /// ManagementApiBaseUrl.
    /// </summary>
    public ContentfulEnvironmentAliasResolver(HttpClient? client = null) => _client = client;

    public async Task<string> ResolveAsync(ContentfulOptions options, CancellationToken cancellationToken)
    {
        // Environment aliases are identity/control metadata.
        using var owned = _client is null ? new HttpClient(Ixrovik.Integrations.Kit.MountHttpHandlers.Default()) : null;
        // The owned client, if any, is disposed when the method returns, after the response has
        // been read.
        var client = _client ?? owned!;
        var path = "/spaces/" + Uri.EscapeDataString(options.SpaceId) + "/environment_aliases/" + Uri.EscapeDataString(options.Environment);
        // The path starts with "/", so combining it with a base URI replaces any path the base
        // already had.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(client.BaseAddress ?? new Uri(options.ManagementApiBaseUrl), path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options.ManagementToken);
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The status code is the only detail reported; the body is not read on failure.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Contentful environment alias could not be resolved (HTTP " + (int)response.StatusCode + ").");
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        // Only a non-blank string at environment.sys.id is accepted; any other shape falls through
        // to the throw below.
        if (body.RootElement.TryGetProperty("environment", out var env) && env.TryGetProperty("sys", out var sys) && sys.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(id.GetString())) return id.GetString()!;
        throw new InvalidOperationException("Contentful alias response has no concrete environment target.");
    }
}

/// <summary>
/// The shared spool's relative path is derived from the full StoreId. Unlike a bare path
/// hash, this cannot collide when two spaces share an alias/environment name.
/// </summary>
internal static class ContentfulStoreSpoolDirectoryIdentity
{
    // Versioned, fixed-width fragments. A 32-octet lower-hex fragment works on both
    // Windows and Unix and needs no segment escaping for non-ASCII StoreId bytes.
    private const int BytesPerSegment = 32;

    /// <summary>
    /// Example: "contentful:a/b" is 14 bytes, giving 1 + (14+31)/32 = 2 segments,
    /// "store-v1-0000000e" and 28 hex digits; 70 bytes would give chunks of 32, 32 and 6 after the
    /// prefix.
    /// </summary>
    public static string GetRelativePath(string storeId)
    {
        // Only the prefix is checked; the rest of the ID is encoded byte for byte, so distinct IDs
        // give distinct paths.
        if (string.IsNullOrWhiteSpace(storeId) || !storeId.StartsWith("contentful:", StringComparison.Ordinal))
        {
            throw new ArgumentException("A canonical Contentful StoreId is required for media spool identity.", nameof(storeId));
        }

        byte[] bytes;
        try
        {
            // The strict encoder throws on lone surrogates instead of replacing them, so two
            // different malformed IDs cannot map to the same bytes.
            bytes = StrictUtf8.GetBytes(storeId);
        }
        catch (System.Text.EncoderFallbackException exception)
        {
            throw new ArgumentException("The Contentful StoreId must contain valid Unicode scalar values.", nameof(storeId), exception);
        }

        var segments = new string[1 + (bytes.Length + BytesPerSegment - 1) / BytesPerSegment];
        // Eight hex digits of byte length lead the path, so IDs where one is a prefix of the other
        // still differ in their first segment.
        segments[0] = $"store-v1-{bytes.Length:x8}";
        for (var index = 0; index < bytes.Length; index += BytesPerSegment)
        {
            var width = Math.Min(BytesPerSegment, bytes.Length - index);
            // ToHexString yields uppercase, lowered here so paths match on case-sensitive file
            // systems.
            segments[1 + index / BytesPerSegment] = Convert.ToHexString(bytes.AsSpan(index, width)).ToLowerInvariant();
        }
        return Path.Combine(segments);
    }

    /// <summary>
    /// No byte order mark, and invalid input throws.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);
}

public sealed class ContentfulTypeThumbnails
{
    public const string TagId = "ixrovikThumbnail";
    public const string TagName = "Ixrovik thumbnail";
    public const int PaletteSize = 512;
    internal volatile bool TagKnown;
    /// <summary>
    /// The scope key holds only the space, so every environment of a space shares the same
    /// thumbnail rows.
    /// </summary>
    public ContentfulTypeThumbnails(Ixrovik.Thumbnails.IComponentThumbnailStore rows, string spaceId)
    { Rows = rows ?? throw new ArgumentNullException(nameof(rows)); ArgumentException.ThrowIfNullOrWhiteSpace(spaceId); ScopeKey = ScopeOf(spaceId); }
    public Ixrovik.Thumbnails.IComponentThumbnailStore Rows { get; }
    public string ScopeKey { get; }
    public static string ScopeOf(string spaceId) => "contentful:space:" + spaceId;
    public Task<IReadOnlyDictionary<string, Ixrovik.Thumbnails.ComponentThumbnailRecord>> FindAsync(IReadOnlyCollection<string> contentTypeIds, CancellationToken cancellationToken = default)
        => Rows.FindAsync(ScopeKey, contentTypeIds, cancellationToken);
    /// <summary>
    /// An empty request returns an empty ordinal dictionary without touching the store; otherwise
    /// the async lookup runs on the thread pool and the caller blocks on it.
    /// </summary>
    public IReadOnlyDictionary<string, Ixrovik.Thumbnails.ComponentThumbnailRecord> Find(IReadOnlyCollection<string> contentTypeIds)
        => contentTypeIds.Count == 0
            ? new Dictionary<string, Ixrovik.Thumbnails.ComponentThumbnailRecord>(StringComparer.Ordinal)
            : Task.Run(() => FindAsync(contentTypeIds)).GetAwaiter().GetResult();
    /// <summary>
    /// Rows without a medium are dropped and repeated medium IDs appear once, compared ordinally.
    /// </summary>
    public static IReadOnlyList<string> MediaOf(IReadOnlyDictionary<string, Ixrovik.Thumbnails.ComponentThumbnailRecord> rows)
        => rows.Values.Select(row => row.MediumId).OfType<string>().Distinct(StringComparer.Ordinal).ToList();
    public static IReadOnlyDictionary<string, string> AddressesIn(
        IReadOnlyDictionary<string, Ixrovik.Thumbnails.ComponentThumbnailRecord> rows,
        ContentfulSpaceSnapshot? snapshot,
        int size = PaletteSize)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (snapshot is null) return map;
        foreach (var (contentTypeId, row) in rows)
        {
            if (row.MediumId is not { } media) continue;
            var url = snapshot.AssetFileUrl(ContentfulIds.Asset(media), snapshot.DefaultLocale);
            if (!string.IsNullOrWhiteSpace(url)) map[contentTypeId] = ContentfulImageAddress.Sized(url, size, size);
        }
        return map;
    }
}

/// <summary>
/// Builds a sized Contentful image address: positive dimensions are sent as the `w`/`h`
/// query parameters, and scheme-relative media URLs are made absolute with https.
/// A square must send both sides; one side asks for a proportional miniature.
/// </summary>
public static class ContentfulImageAddress
{
    public static string Sized(string url, int? width, int? height)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        // Contentful serves media scheme-relative; a fetcher needs a scheme.
        var absolute = url.StartsWith("//", StringComparison.Ordinal) ? "https:" + url : url;
        var query = new List<string>();
        if (width is > 0) query.Add("w=" + width.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (height is > 0) query.Add("h=" + height.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (query.Count == 0) return absolute;
        return absolute + (absolute.Contains('?') ? '&' : '?') + string.Join('&', query);
    }
}

/// <summary>Entry creation reached the server, but its outcome could not be confirmed.
/// OutcomeUnknown means a retry could duplicate a server-created entry.</summary>
public sealed class CmaEntryCreationUncertainException : Exception
{
    /// <summary>
    /// The reason becomes the exception message and the inner exception keeps the underlying
    /// failure.
    /// </summary>
    public CmaEntryCreationUncertainException(string reason, bool outcomeUnknown, Exception inner) : base(reason, inner)
        => OutcomeUnknown = outcomeUnknown;
    public bool OutcomeUnknown { get; }
}
