using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;

namespace Ixrovik.Typo3.Http;

/// <summary>The client-bound half of the connector HTTP integration: exchanges the
/// <c>typo3-ext</c> wire's request and response envelopes over HTTP. Requests bind the
/// editing workspace into the signed block (<c>X-Ixrovik-Workspace</c>).</summary>
public static class Typo3Connector
{
    /// <summary>The request scheme grammar, <c>typo3-ext</c>'s, binding the editing
    /// workspace into the signed block beside the installation.</summary>
    public static readonly SignedRequestScheme Scheme = new ("IXROVIK-T3-SIG-1", "X-Ixrovik-Workspace");

    /// <summary>The TYPO3 connector's write sending options: the CMS's name and the path
    /// of a mutation's outcome.</summary>
    public static readonly MutationSenderOptions Sending = new ()
    {
        Cms = "TYPO3",
        OutcomePath = ConnectorPaths.MutationOf,
    };

    /// <summary>The TYPO3 connector's connection: the shared <see cref="ConnectorClient"/>
    /// bound to the <c>typo3-ext</c> wire (its root, its signing scheme, its workspace).
    /// An invalid connection is refused.</summary>
    public static ConnectorClient Client (
        HttpClient http,
        Typo3ConnectionSettings connection,
        Guid? installation = null,
        SlidingWindowPacer? pacer = null,
        Action<string>? calls = null,
        TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull (connection);
        // The empty string passed to Validate is its prefix argument, and any problem at all
        // throws before a client is built.
        IReadOnlyList<MountSettingsProblem>? problems = connection.Validate (string.Empty);
        if (problems is { Count: > 0 })
            throw new ArgumentException (
                "The connection is not valid: " + string.Join ("; ", problems),
                nameof (connection));

        // The workspace is written with the invariant culture because it is signed as the extra
        // line, and a culture-dependent form would break the signature match.
        var endpoint = new ConnectorEndpoint
        {
            BaseUri = connection.BaseUri,
            Root = "/typo3/ixrovik/v1/",
            Scheme = Scheme,
            KeyId = connection.KeyId.Trim(),
            Installation = (installation ?? connection.NamedInstallation).Value.ToString ("D"),
            ExtraLine = connection.Workspace.ToString (CultureInfo.InvariantCulture),
            Key = RequestSigner.DecodeSecret (connection.Key),
            MaxBodyBytes = 16 * 1024 * 1024,
        };
        // A caller-supplied pacer is kept as it is; otherwise requests are paced at the
        // connection's RequestsPerSecond.
        pacer ??= new SlidingWindowPacer (connection.RequestsPerSecond);
        return new ConnectorClient (http, endpoint, pacer, calls, time);
    }

    /// <summary>
    /// Whether a <c>typo3-ext</c> connector answers an unsigned read under the connection.
    /// Nothing is provisioned and nothing is persisted.
    /// </summary>
    public static Task<bool> AnswersAsTypo3Async (this ConnectorClient client, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull (client);
        // The probe sends an unsigned read under "typo3/", so it works before any key is accepted
        // and stores nothing.
        return client.AnswersUnsignedAsync ("typo3/", cancellationToken);
    }
}
