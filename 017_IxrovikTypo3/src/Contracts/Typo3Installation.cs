using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Typo3.Http;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// A connected TYPO3 installation: its installation identity, the served workspace, the connector's
/// status and its schema. Built by <see cref="ConnectAsync"/>: the site is checked to answer as TYPO3,
/// the status and the schema are read, and the connector is validated to serve the workspace, to name an
/// opt-in group, and to have sites that agree on their languages.
/// </summary>
public sealed class Typo3Installation
{
    /// <summary>The human-readable words of TYPO3's refusals in this client's terms.</summary>
    internal static readonly ConnectionTestWords Words = new()
    {
        ConnectorMissing = origin => $"The TYPO3 site at {origin} answers, but no Ixrovik connector does "
            + "(no /typo3/ixrovik/v1/status). Install the "
            + "ixrovik/typo3-connector extension and activate it.",
        InstallationHint = "Copy the installation from the connector ("
            + "typo3 ixrovik:installation) together with its key.",
    };

    private Typo3Installation(Guid identity, long workspace, ConnectorStatus status, ConnectorSchema schema)
    {
        Identity = identity;
        Workspace = workspace;
        Status = status;
        Schema = schema;
    }

    /// <summary>The installation identity.</summary>
    public Guid Identity { get; }

    /// <summary>The served workspace uid.</summary>
    public long Workspace { get; }

    /// <summary>The connector's status.</summary>
    public ConnectorStatus Status { get; }

    /// <summary>The schema every site's languages arranged into.</summary>
    public ConnectorSchema Schema { get; }

    /// <summary>
    /// The locales served.
    /// </summary>
    public IReadOnlyList<string> Locales => new Typo3Schema(this.Schema).Locales;

    /// <summary>
    /// The namespace of signed TYPO3 links, derived from the installation identity.
    /// </summary>
    public string LinkScope => Typo3LinkScope.Of(this.Identity);

    /// <summary>How TYPO3's own answers bound this installation's saves back to Ixrovik.</summary>
    public string DurabilityText
    {
        get
        {
            var database = this.Status.Database;
            if (database is null)
                return "durability not stated by the connector";
            // Falls back to generic wording when the connector names no platform.
            var platform = string.IsNullOrWhiteSpace(database.Platform) ? "the database" : database.Platform;
            // Anything but an explicit true, including null, is reported as not established
            // durable.
            return database.DurableOnCommit != true
                ? $"not established as durable when a save returns ({platform}): "
                    + "a lost answer to a write is resolved by reading again"
                : $"durable when a save returns ({platform}"
                    + $"{(string.IsNullOrWhiteSpace(database.Version) ? "" : " " + database.Version)})";
        }
    }

    /// <summary>
    /// Connects to the installation, validated to serve <paramref name="workspace"/>.
    /// </summary>
    /// <param name="client">The client of the connector.</param>
    /// <exception cref="ConnectionRefusedException">
    /// The site does not answer as TYPO3, the connector is not configured, the workspace is not the one
    /// served, no opt-in group is named, or the schema is unusable.
    /// </exception>
    public static async Task<Typo3Installation> ConnectAsync(
        ConnectorClient client, long workspace, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        var connection = new ConnectionTest(client, Typo3Installation.Words);
        var origin = connection.Origin;
        var expectedWorkspace = workspace.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Checks first that the site answers as TYPO3 at all, so a wrong address is reported as
        // such instead of as a missing connector.
        await connection.AddressAsync(
                (connector, ct) => connector.AnswersAsTypo3Async(ct),
                "not-typo3",
                $"{client.BaseUri} does not answer as a TYPO3 site (its backend entry point /typo3/ does not "
                    + "answer). Check the address.", cancellationToken)
            .ConfigureAwait(false);

        ConnectorStatus status;
        try
        {
            status = await connection.StatusAsync<ConnectorStatus>("status", cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ConnectionRefusedException exception) when (exception.InnerException is
                                                               ConnectorRefusedException { Refusal: "connector-not-configured" })
        {
            throw connection.Refused(
                "opt-in-group", "opt-in-group-missing",
                $"The Ixrovik connector at {origin} is not configured: it names no opt-in backend group "
                    + "(its optInGroup setting, the group every backend user who works through Ixrovik "
                    + "is a member of), or it has no installation id yet.", exception);
        }
        catch (ConnectionRefusedException exception) when (exception.InnerException is
                                                               ConnectorRefusedException { Refusal: "workspace-not-served" })
        {
            throw connection.Refused(
                "workspace", "workspace-not-served",
                $"The Ixrovik connector at {origin} does not serve workspace {expectedWorkspace}. Name a "
                    + "workspace the connector serves (its servedWorkspaces setting); Ixrovik edits TYPO3 "
                    + "inside one workspace, never live.", exception);
        }
        // Reads the installation identity from the status through the connection test, which
        // supplies the identity the installation is built with.
        var installation = connection.Installation(status.Installation);
        // The status is checked again even when it arrived, because the connector may answer for a
        // different workspace without refusing; a missing workspace counts as a mismatch and is
        // shown as none.
        connection.Require("workspace", status.Workspace?.Uid == workspace, "workspace-not-served",
            $"The Ixrovik connector at {origin} answered for workspace "
                + $"{status.Workspace?.Uid.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none"}, "
                + $"not workspace {expectedWorkspace}.");
        // Requires both a positive uid and a non-empty title, so a group that is named but empty
        // in the answer is refused like a missing one.
        connection.Require("opt-in-group",
            status.OptInGroup is { Uid: > 0, Title: { Length: > 0 } },
            "opt-in-group-missing",
            $"The Ixrovik connector at {origin} names no existing opt-in backend group (its optInGroup "
                + "setting): every backend user who works through Ixrovik must be a member of that group.");
        // The schema is read only after the status has passed its checks.
        var schema = await connection.ReadAsync<ConnectorSchema>(
                "schema", "schema", "its schema", cancellationToken)
            .ConfigureAwait(false);
        var read = new Typo3Schema(schema);
        // One check covers three conditions; the message names the language disagreements when
        // there are any and otherwise falls back to the default-language and pages-table cause.
        connection.Require("languages",
            read.LanguageProblems.Count == 0 && read.DefaultLocale.Length > 0
                && read.Table("pages") is not null,
            "schema-unusable",
            read.LanguageProblems.Count > 0
                ? $"The sites of the TYPO3 installation at {origin} do not agree on their languages ("
                    + $"{string.Join("; ", read.LanguageProblems)}): "
                    + "Ixrovik addresses a language by one locale on every site."
                : $"The Ixrovik connector at {origin} names no site with a default language, or does not "
                    + "serve the pages table.");
        return new Typo3Installation(installation, workspace, status, schema);
    }
}
