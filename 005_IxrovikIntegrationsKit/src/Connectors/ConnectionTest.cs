using System.Globalization;
using System.Net;

namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// One lossless-pull check: the ordered reads the toolkit names beside the connector's own three, each handed the connection the install
/// produced, and one way to refuse — naming the step that failed and the passed steps. <see cref="Passed"/> is the health check's answer;
/// the refusal is what the login and the configuration connection refuse on.
/// </summary>
public sealed class ConnectionTest
{
    /// <summary>
    /// One ConnectionTest per link under test: the passed list accumulates across every step and is
    /// never reset.
    /// </summary>
    private readonly ConnectorClient _client;
    private readonly ConnectionTestWords _words;
    private readonly List<string> _passed = new();

    /// <param name="client">The link under test.</param>
    /// <param name="words">The composition's wording — what sentence a refusal needs, and where.</param>
    public ConnectionTest(ConnectorClient client, ConnectionTestWords words)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _words = words ?? throw new ArgumentNullException(nameof(words));
        Origin = client.BaseUri.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>The origin the link reaches, for the sentences that name it.</summary>
    public string Origin { get; }

    /// <summary>The steps that passed, in order — what the health check renders.</summary>
    public IReadOnlyList<string> Passed => _passed;

    /// <summary>
    /// The address made for knowing the connector's real address, asked through the composition's own implementation of the same
    /// question the installing side asks: the manifest comparison where there is a manifest, a check that answers as a connector where
    /// there is not. <paramref name="message"/> is the refusal sentence, naming the check's own expectations plus what the requester's
    /// manifest said — naming both is the point.
    /// </summary>
    public async Task AddressAsync(Func<ConnectorClient, CancellationToken, Task<bool>> answersAsCms, string code, string message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(answersAsCms);
        // The delegate's answer is taken as the address verdict as is; an exception it throws
        // propagates unwrapped, with no step named.
        var answers = await answersAsCms(_client, cancellationToken).ConfigureAwait(false);
        // Goes through Require so a false answer refuses as step address with the caller's own
        // code and message.
        Require("address", answers, code, message);
    }

    /// <summary>The connector's own three: its status, which names it, and the installation it serves; then the read of those</summary>
    public async Task<TStatus> StatusAsync<TStatus>(string statusPath, CancellationToken cancellationToken)
    {
        try
        {
            // The step is recorded only after a successful read, so a refusal leaves Passed
            // holding just the earlier steps.
            var status = await _client.GetAsync<TStatus>(statusPath, cancellationToken: cancellationToken).ConfigureAwait(false);
            _passed.Add("status");
            return status;
        }
        catch (ConnectorRefusedException ex) when (ex.Status == HttpStatusCode.NotFound && ex.Refusal.Length == 0)
        {
            // A bare 404 with no refusal text means nothing answered as a connector at that path;
            // a 404 carrying refusal text falls to the generic branch.
            throw Refusal(
                "status",
                "connector-missing",
                _words.ConnectorMissing(Origin),
                ex);
        }
        catch (ConnectorRefusedException ex) when (ex.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // Filter order matters: this must come before the catch-all so 401 and 403 get the key
            // advice; with no refusal text the numeric status, e.g. 403, stands in.
            throw Refusal(
                "status",
                "unauthorized",
                $"The Ixrovik connector at {Origin} refused the key ({(ex.Refusal.Length == 0 ? ((int)ex.Status).ToString(CultureInfo.InvariantCulture) : ex.Refusal)}). " +
                "Check the key id, the key's secret and the installation id (every signature names it), " +
                "that the key has the rest scope, and that the connector lists this address among its origins.",
                ex);
        }
        catch (ConnectorRefusedException ex)
        {
            // Any other transport refusal, including a 404 that carried text; exceptions other
            // than ConnectorRefusedException pass through unwrapped.
            throw Refusal(
                "status",
                "connector-unreadable",
                $"The Ixrovik connector at {Origin} did not answer its status ({(int)ex.Status} {ex.Refusal}).",
                ex);
        }
    }

    /// <summary>
    /// The installation must be the one this mount holds a key for — a connector never quietly serves a different one; the transport
    /// query the key names back untrusted, the authorised transports' opening refusal when a key reaches a different one than it names.
    /// <paramref name="stated"/> is the identity the status carried, empty when it carried none.
    /// </summary>
    public Guid Installation(string? stated)
    {
        // Null, whitespace, a non-hyphenated form or the all-zero Guid all count as no identity
        // stated.
        if (!Guid.TryParseExact(stated?.Trim(), "D", out var installation) || installation == Guid.Empty)
        {
            throw Refusal("installation", "connector-unreadable", "The Ixrovik connector at " + Origin + " states no installation identity.");
        }

        // An empty mount installation skips the comparison and accepts whatever the connector
        // states; otherwise the comparison is ordinal against the lowercase hyphenated form.
        if (_client.Installation.Length > 0 && !string.Equals(_client.Installation, installation.ToString("D"), StringComparison.Ordinal))
        {
            throw Refusal(
                "installation",
                "installation-changed",
                $"The Ixrovik connector at {Origin} states installation {installation}, not the one this mount names ({_client.Installation}). {_words.InstallationHint}");
        }

        // Recorded only after both checks pass, so a mismatch never lists installation as passed.
        _passed.Add("installation");
        return installation;
    }

    /// <summary>One read of the connector by its own signed transport; a refusal names <paramref name="step"/> and the passed steps</summary>
    public async Task<T> ReadAsync<T>(string step, string path, string what, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(step);
        try
        {
            var value = await _client.GetAsync<T>(path, cancellationToken: cancellationToken).ConfigureAwait(false);
            _passed.Add(step);
            return value;
        }
        catch (ConnectorRefusedException ex)
        {
            // Every transport refusal here maps to connector-unreadable, whatever the status; the
            // caller's what names the read in the sentence.
            throw Refusal(step, "connector-unreadable", $"The Ixrovik connector at {Origin} refused {what} ({(int)ex.Status} {ex.Refusal}).", ex);
        }
    }

    /// <summary>A check of the connector's answer beyond the transport's — disposition, limits; refuses with <paramref name="code"/>/<paramref name="message"/></summary>
    public void Require(string step, bool holds, string code, string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(step);
        if (!holds)
        {
            // A failed requirement throws without recording, so the step appears in Passed only
            // when it held.
            throw Refusal(step, code, message);
        }

        _passed.Add(step);
    }

    /// <summary>The refusal of a check the kit cannot make an answer of — a read the connector refused some other way, a spool it did not take — in the shape the other refusals speak.</summary>
    public ConnectionRefusedException Refused(string step, string code, string message, Exception? inner = null)
    {
        // Unlike Require this only builds the exception; the caller throws it, and nothing is
        // added to Passed.
        ArgumentException.ThrowIfNullOrWhiteSpace(step);
        return Refusal(step, code, message, inner);
    }

    private static ConnectionRefusedException Refusal(string step, string code, string message, Exception? inner = null) =>
        new(code, message, inner) { Step = step };
}
