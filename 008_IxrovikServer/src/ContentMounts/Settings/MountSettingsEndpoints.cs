/*
 * Registers the administrator HTTP routes that list, inspect, connect and disconnect content
 * mounts for one CMS integration, chosen by the settings and request type arguments. The handlers
 * share one guard sequence: an administrator check, decoding of the route key, and for writes a
 * subject id, a non-empty mutation id and a SQL-backed settings store. Connecting resolves the
 * mount, replays an earlier answer when the same mutation id was already saved, checks revisions
 * and lets the integration prepare the change. It may follow the mount key the site names, then
 * commits and afterwards removes whatever the integration made if the commit did not happen.
 * Failures go to MountSettingsAnswers.Failure, and the exception is rethrown when it gives no
 * answer.
 */
using System.Security.Claims;
using System.Runtime.ExceptionServices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Server.Security;
using Ixrovik.Server.Web;

namespace Ixrovik.Server.ContentMounts.Settings;

public static class MountSettingsEndpoints
{
    /// <summary>
    /// The type arguments fix which integration's services every handler resolves per request; the
    /// same group is returned so callers can keep chaining.
    /// </summary>
    public static RouteGroupBuilder MapMountSettings<TSettings, TRequest>(this RouteGroupBuilder group)
        where TSettings : class
        where TRequest : IMountConnectionRequest
    {
        ArgumentNullException.ThrowIfNull(group);

        group.MapGet("/mounts",
            Task<IResult> (HttpContext context) => ListAsync<TSettings, TRequest>(context));

        group.MapGet("/mounts/{mountKey}/setup",
            (HttpContext context, string mountKey) => SetupAsync<TSettings, TRequest>(context, mountKey));

        group.MapPost("/mounts/{mountKey}/connection",
            (HttpContext context, string mountKey, TRequest request) => ConnectAsync<TSettings, TRequest>(context, mountKey, request));

        group.MapPost("/mounts/{mountKey}/disconnect",
            (HttpContext context, string mountKey, MountDisconnectRequest request) => DisconnectAsync<TSettings>(context, mountKey, request));

        // The read-grant routes receive null when no SQL settings store is registered for this
        // integration.
        group.MapServiceReadGrantRoutes(
            services => MountSettings<TSettings>.Of(services) is { } settings
                ? new MountSettingsReadGrantTargets<TSettings>(settings)
                : null,
            services => CmsName<TSettings>(services));

        MountAccountLinkEndpoints.MapMountAccountLinks<TSettings>(group);
        return group;
    }

    private static async Task<IResult> ConnectAsync<TSettings, TRequest>(
        HttpContext context,
        string mountKey,
        TRequest request)
        where TSettings : class
        where TRequest : IMountConnectionRequest
    {
        // A refused mutation is answered before the key, the body or the store are looked at.
        if (AdministratorRequests.RefuseMutation(context) is { } refusal)
            return refusal;

        var cmsName = CmsName<TSettings>(context.RequestServices);

        // On success the route key is replaced in place by its decoded form, and later steps use
        // only that form.
        if (!TryDecode(cmsName, ref mountKey, out var keyRefusal))
            return keyRefusal!;

        if (!TrySubject(context.User, out var subjectId))
            return Results.Unauthorized();

        // The mutation id is the replay key: it is compared with the stored LastMutationId below,
        // so an empty one is refused.
        if (request.MutationId == Guid.Empty)
            return MountSettingsAnswers.Refused(cmsName, StatusCodes.Status400BadRequest, "invalid-request", "A mutation id is required.");

        if (MountSettings<TSettings>.Of(context.RequestServices) is not { } settings)
            return MountSettingsAnswers.RequiresSql(cmsName);

        var routes = Routes<TSettings, TRequest>(context);
        // The request-abort token is used only up to and including the commit; later reads and
        // hooks pass CancellationToken.None so that a client leaving after the commit cannot cut
        // them short.
        var cancellationToken = context.RequestAborted;

        // Stays null until PrepareAsync returns, so a failure before that leaves the finally block
        // nothing to settle.
        MountSettingsChange<TSettings>? change = null;

        // Left NotCommitted until the store says otherwise: an answer can be dropped on the way back,
        // and the thing the integration made then still needs taking away.
        var outcome = MountSettingsCommitOutcome.NotCommitted;

        try
        {
            try
            {
                // The replay check comes before the revision checks, because a repeated request
                // still carries the revisions its own earlier commit has since moved past.
                var current = await settings.ResolveAsync(mountKey, cancellationToken).ConfigureAwait(false);

                // The same change again after its answer was lost: what it saved, not what was asked again.
                if (current.Snapshot?.Connection is not null && current.Snapshot.LastMutationId == request.MutationId)
                {
                    return MountSettingsAnswers.Committed(current.Summary, Answer(null,
                        ("mount", current.Summary), ("connection", routes.PublicConnection(current))));
                }

                current = await settings.RequireSettingsManagedAsync(mountKey, request.ExpectedMountRevision, cancellationToken).ConfigureAwait(false);

                // Two nulls match, meaning no connection was expected and none exists; an expected
                // revision of 3 against a stored 4 throws with 4, which the outer catch hands to
                // Failure.
                if (current.Snapshot?.Connection?.Revision != request.ExpectedRevision)
                    throw new MountSettingsConflictException(current.Snapshot?.Connection?.Revision);

                // Preparing may already create things in the integration, which Made and Abandoned
                // describe so the finally block can remove them.
                change = await routes.PrepareAsync(context, settings, current, request).ConfigureAwait(false);

                // Copied out of the request so the moving branch can point the commit at another
                // key and revision without altering the request.
                var expectedMountRevision = request.ExpectedMountRevision;
                int? expectedRevision = request.ExpectedRevision;

                // The site names another mount key than the one asked for.
                if (change.SiteMountKey is { } moved
                    && !string.Equals(moved, mountKey, StringComparison.Ordinal))
                {
                    var moving = await settings.ResolveAsync(moved, cancellationToken).ConfigureAwait(false);

                    // The same change again, already saved under the name the site gives.
                    if (moving.Snapshot?.Connection is not null && moving.Snapshot.LastMutationId == request.MutationId)
                    {
                        return MountSettingsAnswers.Committed(moving.Summary, Answer(null,
                            ("mount", moving.Summary), ("connection", routes.PublicConnection(moving))));
                    }

                    // Somebody else's mount already sits under the name this one now wants.
                    if (moving.Summary.ReadOnly || moving.Snapshot?.Connection is not null)
                        return change.SiteMountKeyHeld(HolderText(cmsName, moving.Summary));

                    // A suggested key for a mount with no connection yet follows the name the site gives.
                    if (request.MountKeySuggested && current.Snapshot?.Connection is null)
                    {
                        mountKey = moving.Summary.MountKey;
                        expectedMountRevision = moving.Summary.MountRevision;
                        expectedRevision = null;

                        // This result replaces the first prepared change, and the refusal check,
                        // commit and finally block all use only it.
                        change = await routes.PrepareAsync(context, settings, moving, request).ConfigureAwait(false);
                    }
                }

                // A refusal from preparation leaves the outcome NotCommitted, so anything prepared
                // is taken away.
                if (change.Refusal is { } changeRefusal)
                    return changeRefusal;

                var store = await settings.CommitAsync(
                        mountKey,
                        change.Change,
                        expectedMountRevision,
                        expectedRevision,
                        request.MutationId,
                        subjectId,
                        cancellationToken)
                    .ConfigureAwait(false);

                // Recorded before any failure is rethrown, so the finally block knows whether the
                // change was saved even when the answer is an error.
                outcome = store.Outcome;

                // Rethrows with the original stack trace into the catch below.
                if (store.Failure is not null)
                    ExceptionDispatchInfo.Throw(store.Failure);

                // The commit may already have happened, so reading it back is not cancelled by the
                // client.
                var committed = await settings.ResolveAsync(mountKey, CancellationToken.None).ConfigureAwait(false);

                // Any outcome other than Committed that carries no failure answers with the stored
                // state, but skips the Saved work and the integration's extra answer members.
                if (outcome != MountSettingsCommitOutcome.Committed)
                {
                    return MountSettingsAnswers.Committed(committed.Summary, Answer(null,
                        ("mount", committed.Summary), ("connection", routes.PublicConnection(committed))));
                }

                // Failure of this work is only logged: the connection is already stored and the
                // answer still reports success.
                if (change.Saved is { } saved)
                {
                    try
                    {
                        await saved(committed, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        Logger(context).LogWarning(exception,
                            "{Cms} mount {MountKey} is connected, but the work after its save failed.",
                            cmsName, mountKey);
                    }
                }

                return MountSettingsAnswers.Committed(committed.Summary, Answer(change.Answer,
                    ("mount", committed.Summary), ("connection", routes.PublicConnection(committed))));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                var answer = MountSettingsAnswers.Failure(context, cmsName, mountKey, exception,
                    $"The {cmsName} connection could not be stored.");

                if (answer is null)
                    throw;

                return answer;
            }
        }
        finally
        {
            // Runs on every exit, whether a return, a refusal, a failure or a cancellation, but
            // only once preparation has supplied something to abandon.
            if (change?.Abandoned is { } abandoned)
            {
                await SettleAsync(context, cmsName, mountKey, request.MutationId, outcome,
                    change.Made, abandoned).ConfigureAwait(false);
            }
        }
    }

    // Takes away what was made for a change that turned out not to have been saved, now that whether it
    // was saved is known. A change that was saved keeps what was made for it.
    private static async Task SettleAsync(
        HttpContext context,
        string cmsName,
        string mountKey,
        Guid mutationId,
        MountSettingsCommitOutcome outcome,
        string? made,
        Func<CancellationToken, Task>? abandoned)
    {
        // Default wording for the log messages when the integration did not name what it made.
        made ??= "what the integration made for it";

        // When the commit's fate is unknown, removing the artifact could break a saved mount, so
        // it is kept and only logged.
        if (outcome == MountSettingsCommitOutcome.Unknown)
        {
            Logger(context).LogError(
                "{Cms} mount {MountKey}: whether change {MutationId} was committed is unknown, so {Made} is kept: remove it by hand once the mount does not name it.",
                cmsName, mountKey, mutationId, made);
            return;
        }

        // A committed change keeps what was made for it.
        if (outcome != MountSettingsCommitOutcome.NotCommitted)
            return;

        try
        {
            // Not null here, because the only caller passes a non-null delegate. An uncancellable
            // token lets cleanup finish after the client leaves, and errors are logged rather than
            // thrown so they cannot replace the answer or the exception already under way.
            await abandoned!(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Logger(context).LogError(exception,
                "{Cms} mount {MountKey}: change {MutationId} was not committed, but {Made} could not be removed: remove it by hand.",
                cmsName, mountKey, mutationId, made);
        }
    }

    // Says who holds a name that couldn't be given up: a mount connected in Settings, or one configured
    // on the host.
    private static string HolderText(string cmsName, MountSettingsSummary holder) => holder.ReadOnly
        ? $"The {cmsName} mount '{holder.MountKey}' already exists (configured on the host): use that mount, or set the site up for another mount key."
        : $"The {cmsName} mount '{holder.MountKey}' already exists (connected in Settings): edit or disconnect that mount, or set the site up for another mount key.";

    /// <summary>
    /// A logger is built per call from the request's factory, under this class's full name as the
    /// category.
    /// </summary>
    private static ILogger Logger(HttpContext context)
        => context.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(MountSettingsEndpoints).FullName!);

    /// <summary>
    /// Follows the same guard order as connecting, but without the replay or move handling; the
    /// mutation id and both revisions go to the store as they are.
    /// </summary>
    private static async Task<IResult> DisconnectAsync<TSettings>(
        HttpContext context,
        string mountKey,
        MountDisconnectRequest request)
        where TSettings : class
    {
        if (AdministratorRequests.RefuseMutation(context) is { } refusal)
            return refusal;

        var cmsName = CmsName<TSettings>(context.RequestServices);

        if (!TryDecode(cmsName, ref mountKey, out var keyRefusal))
            return keyRefusal!;

        if (!TrySubject(context.User, out var subjectId))
            return Results.Unauthorized();

        if (request.MutationId == Guid.Empty)
            return MountSettingsAnswers.Refused(cmsName, StatusCodes.Status400BadRequest, "invalid-request", "A mutation id is required.");

        if (MountSettings<TSettings>.Of(context.RequestServices) is not { } settings)
            return MountSettingsAnswers.RequiresSql(cmsName);

        try
        {
            await settings.DisconnectAsync(
                    mountKey,
                    request.ExpectedMountRevision,
                    request.ExpectedRevision,
                    request.MutationId,
                    subjectId,
                    context.RequestAborted)
                .ConfigureAwait(false);

            // The disconnect has been stored, so reading the mount back ignores the client's
            // cancellation.
            var target = await settings.ResolveAsync(mountKey, CancellationToken.None).ConfigureAwait(false);
            return MountSettingsAnswers.Committed(target.Summary, null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            var answer = MountSettingsAnswers.Failure(context, cmsName, mountKey, exception,
                $"The {cmsName} disconnect could not be stored.");

            if (answer is null)
                throw;

            return answer;
        }
    }

    /// <summary>
    /// A read, so it needs only the administrator check and no subject or mutation id.
    /// </summary>
    private static async Task<IResult> ListAsync<TSettings, TRequest>(HttpContext context)
        where TSettings : class
        where TRequest : IMountConnectionRequest
    {
        if (!AdministratorRequests.IsAdministrator(context.User))
            return Results.Forbid();

        var routes = Routes<TSettings, TRequest>(context);
        var cmsName = CmsName<TSettings>(context.RequestServices);

        // Without a SQL store the list still answers 200, with the integration's description,
        // requiresSql set and an empty mounts array, so the caller can show the remediation.
        if (MountSettings<TSettings>.Of(context.RequestServices) is not { } settings)
        {
            return Results.Ok(Answer(await routes.DescribeAsync(context, true).ConfigureAwait(false),
                ("requiresSql", true),
                ("remediation", "Set the 'ixrovik' connection string and restart this host."),
                ("mounts", Array.Empty<MountSettingsSummary>())));
        }

        try
        {
            var mounts = await settings.ListAsync(context.RequestAborted).ConfigureAwait(false);
            return Results.Ok(Answer(await routes.DescribeAsync(context, false).ConfigureAwait(false),
                ("requiresSql", false),
                ("mounts", mounts.Select(target => target.Summary).ToArray())));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // No key applies to a list failure, so none is passed.
            var answer = MountSettingsAnswers.Failure(context, cmsName, null, exception,
                $"The {cmsName} mounts could not be loaded.");

            if (answer is null)
                throw;

            return answer;
        }
    }

    /// <summary>
    /// Read-only like the list: answers with the integration's description plus the mount summary
    /// and its public connection.
    /// </summary>
    private static async Task<IResult> SetupAsync<TSettings, TRequest>(
        HttpContext context,
        string mountKey)
        where TSettings : class
        where TRequest : IMountConnectionRequest
    {
        if (!AdministratorRequests.IsAdministrator(context.User))
            return Results.Forbid();

        var cmsName = CmsName<TSettings>(context.RequestServices);

        if (!TryDecode(cmsName, ref mountKey, out var keyRefusal))
            return keyRefusal!;

        if (MountSettings<TSettings>.Of(context.RequestServices) is not { } settings)
            return MountSettingsAnswers.RequiresSql(cmsName);

        var routes = Routes<TSettings, TRequest>(context);

        try
        {
            var target = await settings.ResolveAsync(mountKey, context.RequestAborted).ConfigureAwait(false);

            var description = await routes.DescribeAsync(context, false).ConfigureAwait(false);

            return Results.Ok(Answer(description,
                ("requiresSql", false),
                ("mount", target.Summary),
                ("connection", routes.PublicConnection(target))));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            var answer = MountSettingsAnswers.Failure(context, cmsName, mountKey, exception,
                $"The {cmsName} mount could not be loaded.");

            if (answer is null)
                throw;

            return answer;
        }
    }

    // The integration's names are added after the ones given here and never replace them.
    private static Dictionary<string, object?> Answer(
        IReadOnlyDictionary<string, object?>? integration,
        params (string Name, object? Value)[] members)
    {
        var answer = new Dictionary<string, object?>(StringComparer.Ordinal);

        foreach (var (name, value) in members)
            answer[name] = value;

        if (integration is not null)
            foreach (var (name, value) in integration)
                answer.TryAdd(name, value);

        return answer;
    }

    /// <summary>
    /// Only an ArgumentException from decoding becomes a 400 refusal carrying its message; mountKey
    /// is left unchanged then, and any other exception propagates.
    /// </summary>
    private static bool TryDecode(string cmsName, ref string mountKey, out IResult? refusal)
    {
        try
        {
            mountKey = MountRouteKey.Decode(mountKey);
            refusal = null;
            return true;
        }
        catch (ArgumentException exception)
        {
            refusal = MountSettingsAnswers.Refused(cmsName, StatusCodes.Status400BadRequest, "invalid-request", exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Resolved per request; GetRequiredService throws if the integration registered no routes
    /// service.
    /// </summary>
    private static IMountSettingsRoutes<TSettings, TRequest> Routes<TSettings, TRequest>(HttpContext context)
        where TSettings : class
        where TRequest : IMountConnectionRequest
        => context.RequestServices.GetRequiredService<IMountSettingsRoutes<TSettings, TRequest>>();

    private static string CmsName<TSettings>(IServiceProvider services)
        where TSettings : class
        => services.GetRequiredService<IMountSettingsIntegration<TSettings>>().CmsName;

    /// <summary>
    /// A missing or unparsable subject claim fails the parse, and an all-empty Guid is treated as
    /// no subject, so callers answer 401.
    /// </summary>
    private static bool TrySubject(ClaimsPrincipal principal, out Guid subjectId)
        => Guid.TryParse(principal.FindFirstValue("ixrovik:subject_id"), out subjectId)
            && subjectId != Guid.Empty;
}
