using System.Runtime.CompilerServices;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Http;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// What Ixrovik learned from the installation's Ixrovik connector before it served it: its identity, the
/// connector's status and its node-type schema.
/// </summary>
public sealed class MagnoliaInstallation
{
    /// <summary>
    /// Messages the connection test uses where its own wording does not fit, kept static so every
    /// connect shares them.
    /// </summary>
    internal static readonly ConnectionTestWords Words = new()
    {
        ConnectorMissing = static origin => $"The Magnolia author at {origin} answers, but no Ixrovik connector does "
            + "(no /.rest/ixrovik/v1/status). Install the ixrovik-magnolia-connector module.",
        InstallationHint = "Copy the installation from the connector (its log at start) together with its key."
    };

    /// <summary>
    /// Private so that an instance exists only after ConnectAsync has passed every check below.
    /// </summary>
    private MagnoliaInstallation(Guid identity, ConnectorStatus status, ConnectorSchema schema)
    {
        Identity = identity;
        Status = status;
        Schema = schema;
    }

    /// <summary>
    /// Asks the connector behind the client whether it answers as a Magnolia author with a usable Ixrovik
    /// connector, and reads its status and schema.
    /// </summary>
    /// <param name="client">A client for the installation's connector.</param>
    /// <exception cref="OperationCanceledException">The cancellation token was triggered.</exception>
    public static async Task<MagnoliaInstallation> ConnectAsync(ConnectorClient client, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        var test = new ConnectionTest(client, Words);

        var origin = test.Origin;
        // The address check runs first, so a wrong address or context path fails as not-magnolia
        // instead of as an unreadable status.
        await test.AddressAsync(
            static (connector, ct) => connector.AnswersAsMagnoliaAsync(ct),
            code: "not-magnolia",
            message: $"{client.BaseUri} does not answer as a Magnolia author "
                + "(its /.rest/health/ready is not ready). Check the address and its context path.",
            cancellationToken).ConfigureAwait(false);

        var status = await test.StatusAsync<ConnectorStatus>("status", cancellationToken)
            .ConfigureAwait(false);
        // The identity comes from the status, so it is only known after the status has been read.
        var identity = test.Installation(status.Installation);

        test.Require("person-role", status.StatesPersonRole, code: "person-role-missing",
            message: $"The Ixrovik connector at {origin} states no 'ixrovik-person' role. Install the "
                + $"connector's 'ixrovik' light module, which defines the role every Magnolia user who works through "
                + $"Ixrovik holds.");
        // Only an explicit true counts; a missing evidence section or a null flag fails the same
        // as false.
        test.Require("evidence", status.Evidence?.Protected == true, code: "evidence-unprotected",
            message: $"The Ixrovik connector at {origin} does not state its commit evidence as protected: the "
                + "'ixrovik-person' role must "
                + "carry exactly its three entries on /ixrovik-mutations, and no other role of a "
                + "linked person may read or remove there.");

        // The schema is read only after the status checks pass, so an unprotected connector never
        // gets this far.
        var schema = await test.ReadAsync<ConnectorSchema>(
            "schema",
            "schema",
            what: "its schema",
            cancellationToken).ConfigureAwait(false);
        var vocabulary = new MagnoliaSchema(schema);
        // A schema is usable only with at least one locale, a non-empty default locale and the
        // website workspace allowed; all three are needed for serving.
        test.Require("site", vocabulary.Locales.Count > 0 && vocabulary.DefaultLocale.Length > 0
            && vocabulary.Allows("website"),
            code: "schema-unusable",
            message: $"The Ixrovik connector at {origin} names no site locale, or does not allow the "
                + "website workspace.");

        return new MagnoliaInstallation(identity, status, schema);
    }

    /// <summary>The installation's identity, which its node-level ids are qualified by.</summary>
    public Guid Identity { get; }

    /// <summary>
    /// The connector's status document, including what it states about how its writes persist.
    /// </summary>
    public ConnectorStatus Status { get; }

    /// <summary>
    /// Its node-type schema: the vocabulary records and form templates are provided from.
    /// </summary>
    public ConnectorSchema Schema { get; }

    /// <summary>How the status's persistence facts read as a sentence, for the serving paths' detail list.</summary>
    public string DurabilityText
    {
        get
        {
            var persistence = Status.Persistence;
            // A status without a persistence section is reported as unstated, not as non-durable.
            if (persistence is null) return "durability not stated by the connector";
            var manager = string.IsNullOrWhiteSpace(persistence.Manager) ? "the persistence manager" : persistence.Manager;
            // Only DurableOnCommit == true claims durability; false and null both read as not
            // established.
            return persistence.DurableOnCommit == true
                ? $"durable when a save returns ({manager}, {persistence.Basis switch
                {
                    "h2-write-delay-0" => "H2 with WRITE_DELAY=0",
                    "database" => "by its database",
                    _ => persistence.Basis ?? "basis not stated"
                }})"
                : $"not established as durable when a save returns ({manager}): a lost answer to a write is resolved by reading again";
        }
    }

    /// <summary>How its commit evidence stands, as a sentence, for the serving paths' detail list.</summary>
    public string EvidenceText
    {
        get
        {
            var evidence = Status.Evidence;
            // Covers both a missing evidence section and one whose Protected flag is not true.
            if (evidence is not { Protected: true }) return "not protected";
            var unmasked = evidence.Unmasked;
            // Protected with no unmasked entries is the fully protected case; otherwise each
            // listed key names where the mask does not hold.
            if (unmasked.Count == 0) return "protected";
            return "protected, except in " + string.Join(", ", unmasked.Select(
                static pair => pair.Key + " (" + (pair.Value switch
                {
                    "missing" =>
                        "the ixrovik-person role lacks its evidence mask there: a person's save is refused",
                    "altered" =>
                        "the ixrovik-person role has other entries on "
                            + "/ixrovik-mutations there: a person's save may be refused",
                    _ => pair.Value
                }) + ")")) + " (evidence-acl-broken; INSTALL.md section 3)";
        }
    }

    /// <summary>The link scope derived from the installation identity (<see cref="MagnoliaLinkScope.Of"/>).</summary>
    public string LinkScope => MagnoliaLinkScope.Of(Identity);
}
