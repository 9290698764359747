using Ixrovik.Integrations.Kit;
using Ixrovik.Server.ContentMounts.Storage;

using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>
/// The answers CMS mount Settings screens give when a settings write is refused, so each screen asks.
/// </summary>
public static class MountSettingsAnswers
{
    internal const string RequiresSqlRemediation = "Set the 'ixrovik' connection string and restart this host.";
    internal const string MountUnavailableCode = "mount-unavailable";

    public const string MountChangedCode = "mount-changed";

    public const string SiteMountKeyMember = "siteMountKey";
    public const string HoldingMountKeyMember = "existingMountKey";

    internal const string RemoteServedElsewhereCode = "remote-served-elsewhere";

    internal const string ChangeStatusMember = "changeStatus";

    /// <summary>Answers a settings change the host accepted.</summary>
    /// <remarks>
    /// A mount whose activation status is still <c>"applying"</c> is answered with 202 and
    /// <see cref="ChangeStatusMember"/> set to <c>"applying"</c>; otherwise the answer is 200 with
    /// <c>"applied"</c>, or 204 when there is nothing to answer with.
    /// </remarks>
    internal static IResult Committed(MountSettingsSummary mount, Dictionary<string, object?>? answer)
    {
        ArgumentNullException.ThrowIfNull(mount);

        if (mount.ActivationStatus == "applying")
        {
            // Without a body from the caller the answer still carries the mount, so a 202 never
            // goes out empty.
            answer ??= new Dictionary<string, object?>(StringComparer.Ordinal) { ["mount"] = mount };
            answer[ChangeStatusMember] = "applying";
            return Results.Json(answer, statusCode: StatusCodes.Status202Accepted);
        }

        // Only a change that is not still applying and has nothing to say goes out as 204, with no
        // change status.
        if (answer is null)
            return Results.NoContent();

        // The caller's dictionary is written into here, so the "changeStatus" member shows up in
        // the caller's own instance too.
        answer[ChangeStatusMember] = "applied";
        return Results.Ok(answer);
    }

    /// <summary>Turns a refused change into the answer the endpoints give, or <c>null</c> about a failure that is not one.</summary>
    internal static IResult? Failure(HttpContext context, string cmsName, string mountKey, Exception exception, string storageSummary) =>
        exception switch
        {
            MountRevisionConflictException conflict =>
                Refused(cmsName, StatusCodes.Status409Conflict, MountChangedCode, conflict.Message,
                    ("currentMountRevision", conflict.CurrentMountRevision)),

            MountSettingsConflictException conflict =>
                Refused(cmsName, StatusCodes.Status409Conflict, "connection-changed", conflict.Message,
                    ("currentRevision", conflict.CurrentRevision)),

            MountRemoteServedElsewhereException refused =>
                Refused(cmsName, StatusCodes.Status409Conflict, RemoteServedElsewhereCode, refused.Message,
                    ("servingMountKey", refused.ServingMountKey)),

            SqlException { Number: 2601 or 2627 } => Refused(
                cmsName,
                StatusCodes.Status409Conflict,
                "mount-key-taken",
                $"The mount key '{mountKey}' is already used by another integration's mount."),

            SqlException sql => StorageFailure(context, sql, storageSummary),

            ArgumentException argument =>
                Refused(cmsName, StatusCodes.Status400BadRequest, "invalid-request", argument.Message),

            InvalidOperationException refused =>
                Refused(cmsName, StatusCodes.Status409Conflict, "refused", refused.Message),

            _ => null
        };

    /// <summary>The answer for any other failure to write a mount's settings: the details stay in this host's log.</summary>
    public static IResult StorageFailure(HttpContext context, Exception exception, string summary)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(exception);

        // The full exception goes only to the log, and the client gets just the summary.
        Logger(context).LogError(exception, "{Summary}", summary);

        return Results.Problem(
            summary + " Check the host log for details.",
            statusCode: StatusCodes.Status503ServiceUnavailable);
    }

    /// <summary>Answers a refused settings change, summarised by its status.</summary>
    public static IResult Refused(string cmsName, int status, string code, string message, params (string Key, object? Value)[] extra) =>
        Refusal(
            status switch
            {
                StatusCodes.Status409Conflict => $"The {cmsName} mount changed",
                StatusCodes.Status403Forbidden or StatusCodes.Status422UnprocessableEntity => $"{cmsName} refused the connection",
                _ => $"The {cmsName} connection is not valid"
            },
            status, code, message, extra);

    /// <summary>A 400 answer for settings change that are not valid for a CMS's integration.</summary>
    public static IResult InvalidSettings(string cmsName, IEnumerable<MountSettingsProblem> problems)
    {
        ArgumentNullException.ThrowIfNull(problems);

        // Taken once into an array so the message join and the "problems" member read the same
        // items, even when the sequence is lazy.
        MountSettingsProblem[] all = problems.ToArray();

        return Refused(
            cmsName,
            StatusCodes.Status400BadRequest,
            "invalid-settings",
            string.Join(" ", all.Select(problem => problem.Message)),
            ("problems", (object?)all.Select(problem => new
            {
                code = problem.Code,
                path = problem.Path,
                message = problem.Message
            })
            .ToArray()));
    }

    /// <summary>The JSON body every refusal answers with: its summary, its message, its code and any extra members.</summary>
    public static IResult Refusal(string summary, int status, string code, string message, params (string Key, object? Value)[] extra)
    {
        ArgumentNullException.ThrowIfNull(extra);

        Dictionary<string, object?> body = new(StringComparer.Ordinal)
        {
            ["summary"] = summary,
            ["details"] = message,
            ["code"] = code,
            ["error"] = message
        };

        // Extra members are written after the fixed ones, so an extra key named "code" or
        // "summary" replaces the standard value.
        foreach (var (key, value) in extra)
            body[key] = value;

        return Results.Json(body, statusCode: status);
    }

    /// <summary>A refusal of a person's own account link, summarised by its status.</summary>
    public static IResult LinkRefused(string cmsName, int status, string code, string message, params (string Key, object? Value)[] extra) =>
        Refusal(LinkRefusedSummary(cmsName, status), status, code, message, extra);

    /// <summary>Names what <paramref name="status"/> refused, for the answers worded apart from <see cref="Refused"/>'s.</summary>
    internal static string LinkRefusedSummary(string cmsName, int status) =>
        status is StatusCodes.Status400BadRequest
            ? "The request is not valid"
            : $"The {cmsName} account cannot be linked";

    /// <summary>A refused service-read grant, summarised by its status and, for other statuses, by whether the mount changed.</summary>
    internal static IResult GrantRefused(string cmsName, int status, string code, string message, params (string Key, object? Value)[] extra) =>
        Refusal(
            status switch
            {
                StatusCodes.Status400BadRequest => "The request is not valid",
                StatusCodes.Status404NotFound => "The person was not found",
                _ when code == MountChangedCode => $"The {cmsName} mount changed",
                _ => $"The {cmsName} service-read grant was refused"
            },
            status, code, message,
            extra);

    /// <summary>What both CMS integrations give when a person's mount will not do a CMS trip this run, and the reason stays with the administrator.</summary>
    /// <remarks>
    /// <c>409</c>, not <c>503</c>: the reason travels nowhere outside this host's log.
    /// </remarks>
    public static IResult MountUnavailable(HttpContext context, string cmsName, string mountKey, Exception exception)
    {
        // The reason is logged before answering because the answer never carries it.
        LogMountUnavailable(context, cmsName, mountKey, exception);

        // The client gets a fixed message with no exception text, so nothing from the failure
        // leaves this host.
        return LinkRefused(cmsName, StatusCodes.Status409Conflict, MountUnavailableCode, MountUnavailableMessage(cmsName));
    }

    /// <summary>The one answer a person's mount refusal gives.</summary>
    internal static string MountUnavailableMessage(string cmsName) =>
        $"This {cmsName} mount cannot be used now. An administrator can see why under Settings > CMS Integrations.";

    /// <summary>Records the reason a mount would not resolve, for an operator to find it there.</summary>
    internal static void LogMountUnavailable(HttpContext context, string cmsName, string mountKey, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(exception);

        // Only the exception message is logged here, without the exception or its stack.
        Logger(context).LogWarning(
            "{Cms} mount {MountKey} could not be resolved for a person's own link: {Reason}",
            cmsName,
            mountKey,
            exception.Message);
    }

    /// <summary>
    /// Logs why a person's own link could not be changed and answers 409 with a fixed retry
    /// message. The done text goes into both the log and the answer, so it must read after "could
    /// not be".
    /// </summary>
    public static IResult LinkFailed(HttpContext context, string cmsName, string mountKey, Exception exception, string done)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(exception);

        // Unlike the unavailable-mount warning, this one logs the full exception along with its
        // message.
        Logger(context).LogWarning(
            exception,
            "A person's own {Cms} link on mount {MountKey} could not be {Done}: {Reason}",
            cmsName,
            mountKey,
            done,
            exception.Message);

        return LinkRefused(
            cmsName,
            StatusCodes.Status409Conflict,
            "refused",
            $"Your {cmsName} account link could not be {done} now. Try again later; if it keeps failing, an administrator finds the reason in the host log.");
    }

    /// <summary>The 503 answer for a host that has no SQL database to keep mounts managed from Settings in.</summary>
    public static IResult RequiresSql(string cmsName) =>
        Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, detail: RequiresSqlMessage(cmsName));

    /// <summary>The message of <see cref="RequiresSql"/>.</summary>
    internal static string RequiresSqlMessage(string cmsName) =>
        $"{cmsName} mounts managed from Settings require SQL. {RequiresSqlRemediation}";

    /// <summary>
    /// Every answer logs under the category of MountSettingsEndpoints, whatever class calls it.
    /// </summary>
    private static ILogger Logger(HttpContext context) =>
        context.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(MountSettingsEndpoints).FullName!);
}
