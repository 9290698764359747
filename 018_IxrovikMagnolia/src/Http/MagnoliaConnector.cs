/*
 * Turns an installation's stored Magnolia connection into a connector client that signs each
 * request under one scheme and paces calls, and offers an unsigned readiness probe. Settings are
 * validated before any endpoint is built, so a bad connection throws rather than yielding a
 * client; callers then probe with the extension method.
 */
using System.Net.Http.Headers;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol;

namespace Ixrovik.Magnolia.Http;

public static class MagnoliaConnector
{
    public static readonly SignedRequestScheme Scheme = new("IXROVIK-MG-SIG-2");

    public static readonly MutationSenderOptions Sending = new()
    {
        Cms = "Magnolia",
        OutcomePath = Protocol.ConnectorPaths.Mutation,
    };

    /// <summary>Builds a connector client from the installation's stored connection; a connection that is not valid
    /// throws. The caller probes the far end with <see cref="AnswersAsMagnoliaAsync"/>.</summary>
    public static ConnectorClient Client(
        HttpClient http,
        MagnoliaConnectionSettings connection,
        Guid? installation = null,
        SlidingWindowPacer? pacer = null,
        Action<string>? calls = null,
        TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(connection);

        IReadOnlyList<MountSettingsProblem> problems = connection.Validate(string.Empty);
        // Every problem found is joined with "; " into one exception message.
        if (problems is { Count: > 0 })
            throw new ArgumentException("The connection is not valid: " + string.Join("; ", problems), nameof(connection));

        // An explicit installation wins over the connection's named one; with neither, reading
        // .Value throws. MaxBodyBytes is 16 × 1024 × 1024 bytes.
        var endpoint = new ConnectorEndpoint
        {
            BaseUri = connection.BaseUri,
            Root = "/.rest/ixrovik/v1/",
            Scheme = Scheme,
            KeyId = connection.KeyId.Trim(),
            Key = RequestSigner.DecodeSecret(connection.Key),
            Installation = (installation ?? connection.NamedInstallation).Value.ToString("D"),
            MaxBodyBytes = 16_777_216,
        };

        // Without a given pacer, one is built at the connection's requests-per-second.
        return new ConnectorClient(http, endpoint, pacer ?? new SlidingWindowPacer(connection.RequestsPerSecond), calls, time);
    }

    public static Task<bool> AnswersAsMagnoliaAsync(this ConnectorClient client, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        // The readiness path is sent unsigned.
        return client.AnswersUnsignedAsync(".rest/health/ready", cancellationToken);
    }
}
