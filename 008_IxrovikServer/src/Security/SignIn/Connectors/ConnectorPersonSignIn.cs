using System.Security.Claims;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using System.Security.Cryptography;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.Security.OAuth;
using Ixrovik.Server.Security.SignIn;

namespace Ixrovik.Server.Security.SignIn.Connectors;

/// <summary>
/// The sign-in of a person whose CMS a connector brokers: the flow starts on the link endpoint of a mount or on the
/// login of a mount, holds <c>state</c> in an attempt row tied to the browser by a cookie, sends the visitor to the
/// CMS's sign-in page, and on the callback redeems <c>code</c> with <c>state</c>, confirms the user and then links the
/// account or signs the person in.
/// </summary>
internal sealed class ConnectorPersonSignIn
{
    /// <summary>How long a sign-in may take end to end; past it the attempt refuses any finish.</summary>
    internal static readonly TimeSpan AttemptLifetime = TimeSpan.FromMinutes(15);

    /// <summary>The attempt's purpose when it links a signed-in user.</summary>
    internal const string LinkPurpose = "link";

    /// <summary>The attempt's purpose when the person has not signed in yet and ends up a user.</summary>
    internal const string LoginPurpose = "login";

    /// <summary>The purpose the attempt store's protector is created for, together with the <see cref="Provider"/>.</summary>
    internal const string AttemptPurpose = "Ixrovik.Server.ConnectorSignIn.Attempts";
    /// <summary>
    /// Built per request from its services; null when the host has no Ixrovik database, and every
    /// entry point checks for that.
    /// </summary>
    private readonly Func<IServiceProvider, OAuthAttemptStore?> _attempts;

    /// <summary>
    /// A caller may hand in its own attempt factory; otherwise the store is read from the request's
    /// services under this provider.
    /// </summary>
    internal ConnectorPersonSignIn(IConnectorSignInTargets targets, Func<IServiceProvider, OAuthAttemptStore?>? attempts = null)
    {
        Targets = targets     ?? throw new ArgumentNullException(nameof(targets));
        _attempts = attempts ?? (services => AttemptsOf(services, targets.Provider));
    }

    /// <summary>Which store the linked person lands in, and which mount keeps them signed in.</summary>
    internal IConnectorSignInTargets Targets { get; }

    /// <summary>The family's name, and part of every URL and attempt row of it.</summary>
    internal string Provider
        => Targets.Provider;

    /// <summary>The CMS's name, for sentences.</summary>
    internal string CmsName
        => Targets.CmsName;

    /// <summary>
    /// The attempt store of <paramref name="provider"/> under the host's Ixrovik database, or null when there is
    /// none.
    /// </summary>
    internal static OAuthAttemptStore? AttemptsOf(IServiceProvider services, string provider)
    {
        // An empty or whitespace connection string counts as no database, so the store is null
        // rather than a store that fails later.
        var connectionString = IxrovikServerServices.IxrovikConnectionString(services.GetRequiredService<IConfiguration>())!;

        return string.IsNullOrWhiteSpace(connectionString)
            ? null
            : new OAuthAttemptStore(provider, connectionString,
                services.GetRequiredService<IDataProtectionProvider>().CreateProtector(AttemptPurpose, provider));
    }

    /// <summary>
    /// Starts the link of a signed-in person's account with the CMS behind the mount of <paramref name="mountToken"/>.
    /// </summary>
    internal async Task<IResult> StartLinkAsync(HttpContext context, string mountToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Only a signed-in user who may link gets this far; the subject id found here is written
        // into the attempt and is the account the callback links.
        if (!MountAccountLinkRule.MayLink(context.User, out var subjectId))
            return Results.Forbid();

        var answers = PersonLinkStartAnswers.For(context, Provider, CmsName);

        string mountKey;
        try
        {
            // A token that does not decode is a bad request (400) that carries the decoder's
            // message; nothing is stored.
            mountKey = MountRouteKey.Decode(mountToken);
        }
        catch (ArgumentException ex)
        {
            return answers.Refused(400, "invalid-request", ex.Message);
        }

        answers.MountKey = mountKey;

        var services  = context.RequestServices;
        var attempts  = _attempts(services);
        var linkStore = services.GetService<ILinkedCmsTokenVault>();

        // Without a Ixrovik database or a token vault there is nowhere to keep the attempt or the link.
        if (attempts is null || linkStore is null)
            return answers.RequiresSql();

        // Resolving the mount gives the revision, store and scope that the callback later compares
        // against, so any change in between refuses the finish.
        var target = await Targets.ResolveAsync(mountKey, context.RequestAborted).ConfigureAwait(false);

        // An unavailable mount is checked before an unresolved one, because it gets its own answer
        // that names the mount.
        if (target.Unavailable is not null)
            return answers.Unavailable(mountKey, target.Unavailable);

        if (!target.Resolved)
            return answers.Refused(target.Status, target.Code!, target.Message!);

        try
        {
            // Only a link started from a popup records a popup attempt; the callback uses it to
            // answer the popup instead of redirecting.
            var url = await StartAsync(context, attempts, target, LinkPurpose,
                    subjectId, returnUrl: null,
                    popup: answers.IsPopup,
                    popupAttempt: answers.IsPopup ? CmsLinkCallback.PopupAttemptOf(context.Request) : null)
                .ConfigureAwait(false);

            return Results.Redirect(url.AbsoluteUri);
        }
        catch (SqlException exception)
        {
            // Only storage failures are caught here; they become a 503 the person can retry, and
            // any other exception propagates.
            Logger(services).LogError(exception,
                "A {Cms} sign-in to link {SubjectId}'s account could not be started.", CmsName, subjectId);

            return answers.Refused(503, "storage-failure",
                "Ixrovik could not start the " + CmsName + " sign-in now. Try again.");
        }
    }

    /// <summary>
    /// Whether a person may sign in with the CMS through the mount at <paramref name="mountKey"/>: the host must keep
    /// attempts and linked tokens, and the mount must resolve.
    /// </summary>
    internal async Task<bool> CanLeadAsync(IServiceProvider services, string mountKey, CancellationToken cancellationToken)
    {
        if (_attempts(services) is null || services.GetService<ILinkedCmsTokenVault>() is null)
        {
            Logger(services).LogWarning("People cannot log in with {Cms} through the mount {Mount}: the host has no Ixrovik database.",
                CmsName, mountKey);

            return false;
        }

        var target = await Targets.ResolveAsync(mountKey, cancellationToken).ConfigureAwait(false);

        if (target.Resolved)
            return true;

        Logger(services).LogWarning(target.Unavailable,
            "People cannot log in with {Cms} through the mount {Mount}: {Reason}", CmsName, mountKey, target.Message ?? "the mount could not be resolved");
        return false;
    }

    /// <summary>
    /// Starts a login through the mount at <paramref name="mountKey"/> and sends the browser to the CMS's sign-in
    /// page; a return address survives only when it stays local.
    /// </summary>
    internal async Task StartLoginAsync(HttpContext context, string mountKey, string? returnUrl)
    {
        ArgumentNullException.ThrowIfNull(context);

        var services  = context.RequestServices;
        // Any non-local return address falls back to "/ixrovik", so neither a failure nor a
        // finish can redirect off the site.
        var local     = LoginEndpoints.IsLocalReturnUrl(returnUrl) ? returnUrl! : "/ixrovik";
        var target    = await Targets.ResolveAsync(mountKey, context.RequestAborted).ConfigureAwait(false);
        var attempts  = _attempts(services);

        // This path always redirects, failure included; a login start never answers with an error
        // page.
        if (attempts is null || !target.Resolved)
        {
            Logger(services).LogWarning(target.Unavailable,
                "A {Cms} login through {Mount} could not start: {Reason}",
                CmsName, mountKey, target.Message ?? "no Ixrovik database, or the mount could not be resolved");

            context.Response.Redirect(LoginFailure(Provider, local));

            return;
        }

        try
        {
            var url = await StartAsync(context, attempts, target, LoginPurpose,
                subjectId: null, returnUrl: local, popup: false).ConfigureAwait(false);

            context.Response.Redirect(url.AbsoluteUri);
        }
        catch (SqlException exception)
        {
            Logger(services).LogError(exception,
                "A {Cms} login through {Mount} could not be started.", CmsName, mountKey);

            context.Response.Redirect(LoginFailure(Provider, local));
        }
    }

    /// <summary>
    /// Records the attempt with the mount's key, revision, <see cref="ConnectorSignInTarget.StoreId"/> and
    /// <see cref="ConnectorSignInTarget.Scope"/>, ties it to the browser and answers the CMS's sign-in page.
    /// </summary>
    private async Task<Uri> StartAsync(HttpContext context, OAuthAttemptStore store, ConnectorSignInTarget target,
        string purpose, Guid? subjectId, string? returnUrl, bool popup, string? popupAttempt = null)
    {
        // State and correlation are fresh for each attempt: state goes to the CMS, the cookie
        // value stays in the browser, and the row keeps only the value's hash.
        var (attemptId, state) = ConnectorSignInState.New();
        var (value, hash) = ConnectorSignInCorrelation.NewValue();

        var attempt = await store.CreateConnectorAsync(new ConnectorAttemptStart(attemptId, purpose, subjectId, state,
                hash, AttemptLifetime, target.MountKey, target.MountRevision, target.StoreId, target.Scope, returnUrl, popup,
                popupAttempt), context.RequestAborted)
            .ConfigureAwait(false);

        // The cookie expires together with the row, so an expired attempt also loses its cookie.
        ConnectorSignInCorrelation.Set(context, Provider, attemptId, value, new DateTimeOffset(attempt.ExpiresAtUtc, TimeSpan.Zero));

        // The response carries the state on its way to the CMS, so it must not be cached or leak
        // through a Referer.
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers["Referrer-Policy"] = "no-referrer";

        return target.Serving.SignInPage(state);
    }

    /// <summary>
    /// Finishes a sign-in: the attempt is consumed under its cookie, the mount read again, <c>code</c> and <c>state</c>
    /// redeemed and the user confirmed. A link writes the account and ends on the link-completion endpoint; a login
    /// signs the user in and redirects to the return page.
    /// </summary>
    internal async Task<IResult> CallbackAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var services = context.RequestServices;
        var logger = Logger(services);
        var state    = context.Request.Query["state"].ToString();
        var code     = context.Request.Query["code"].ToString();

        // Without a readable attempt id in state, a code or a store, nothing is looked up or
        // consumed.
        if (ConnectorSignInState.IdOf(state) is not { } attemptId || string.IsNullOrEmpty(code)
            || _attempts(services) is not { } attempts)
        {
            logger.LogInformation("A {Cms} sign-in callback named no attempt it could finish.", CmsName);

            return NotHere();
        }

        var correlation = ConnectorSignInCorrelation.Read(context, attemptId);

        OAuthAttemptRecord? attempt;
        try
        {
            // Without the cookie the store is never asked, so a callback from another browser
            // cannot use up the attempt.
            attempt = correlation is null
                ? null
                : await attempts.ConsumeConnectorAsync(attemptId, state, correlation, CancellationToken.None).ConfigureAwait(false);
        }
        catch (SqlException exception)
        {
            logger.LogError(exception, "A {Cms} sign-in callback could not read its attempt.", CmsName);

            return NotHere();
        }

        if (attempt is null)
        {
            logger.LogWarning("A {Cms} sign-in callback was refused: {Reason}; nothing was consumed or redeemed.", CmsName,
                correlation is null ? "the browser brought no cookie of the attempt (another browser?)" : "the attempt is unknown, ended, expired, or another browser's");

            return NotHere();
        }

        // The cookie is cleared once the attempt is consumed, whatever the outcome of the rest of
        // the callback.
        ConnectorSignInCorrelation.Clear(context, Provider, attemptId);

        var login          = string.Equals(attempt.Purpose, LoginPurpose, StringComparison.Ordinal);
        // Only a login keeps its stored return address, and only when it is local; a link always
        // ends on the completion endpoint.
        var returnUrl      = login && LoginEndpoints.IsLocalReturnUrl(attempt.ReturnUrl) ? attempt.ReturnUrl! : "/ixrovik";

        // The mount is read again so that a sign-in begun against one revision, store or scope is
        // never finished against another.
        var target = await Targets.ResolveAsync(attempt.MountKey, CancellationToken.None).ConfigureAwait(false);

        if (!target.Resolved || target.MountRevision != attempt.TargetMountRevision
            || !string.Equals(target.StoreId, attempt.TargetStoreId, StringComparison.Ordinal)
            || !string.Equals(target.Scope, attempt.TargetScope, StringComparison.Ordinal))
        {
            logger.LogWarning(target.Unavailable,
                "A {Cms} sign-in through {Mount} was refused: the mount changed or stopped serving since it started ({Reason}).",
                CmsName, attempt.MountKey, target.Message ?? "another revision, store or scope");

            return Refused(context, attempt, login, returnUrl, "mount-changed",
                CmsName + " mount '" + attempt.MountKey + "' changed while you signed in. Start the sign-in again.");
        }

        var serving = target.Serving;

        ConnectorLinkRedemption? redeemed;
        try
        {
            // Any failure while redeeming counts as no user; only cancellation propagates.
            redeemed = await serving.RedeemAsync(code, state, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogError(exception, "{Cms} could not redeem a sign-in code through {Mount}.", CmsName, attempt.MountKey);
            redeemed = null;
        }

        if (redeemed is null || string.IsNullOrWhiteSpace(redeemed.User))
        {
            logger.LogWarning("{Cms} redeemed no user for a sign-in through {Mount}.", CmsName, attempt.MountKey);

            return Refused(context, attempt, login, returnUrl, Provider,
                CmsName + " did not confirm the sign-in (it took too long, or it was finished already). Start it again.");
        }

        MountPersonCheck check;
        try
        {
            check = await serving.CheckAsync(redeemed.User, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogError(exception, "{Cms} could not confirm the user {User} of a sign-in through {Mount}.", CmsName, redeemed.User, attempt.MountKey);

            return Refused(context, attempt, login, returnUrl, Provider,
                CmsName + " could not confirm your user now. Try again.");
        }

        if (check is MountPersonCheck.Refused refused)
        {
            logger.LogWarning("{Cms} refused the user {User} of a sign-in through {Mount}: {Refusal}.", CmsName, redeemed.User, attempt.MountKey, refused.Code);

            // A login hides the CMS's refusal code behind the provider name; a link passes the
            // refusal code through.
            return Refused(context, attempt, login, returnUrl, login ? Provider : refused.Code, refused.Message);
        }

        if (check is not MountPersonCheck.Answered answered)
            throw new InvalidOperationException("A person check is answered or refused.");

        // The user that was checked must be the very user the code redeemed (ordinal comparison),
        // or nothing is linked or signed in.
        if (!string.Equals(answered.User, redeemed.User, StringComparison.Ordinal))
        {
            logger.LogWarning("{Cms} answered for another user than the one its sign-in redeemed ({Mount}).", CmsName, attempt.MountKey);

            return Refused(context, attempt, login, returnUrl, login ? Provider : "subject-mismatch",
                CmsName + " answered for another user than the one you signed in as, so nothing was linked.");
        }

        // The CMS's own answer wins; the redeemed email stands in only when that answer has none.
        var email = string.IsNullOrWhiteSpace(answered.Email) ? redeemed.Email : answered.Email;

        var flow = new ConnectorSignInFlow(Targets, target, redeemed.User, email, logger);

        var finish = await CmsSignInCompletion.Of(services, logger).CompleteAsync(flow,
            login ? CmsSignInRequest.Login(attempt.MountKey) : CmsSignInRequest.Link(attempt.SubjectId), CancellationToken.None).ConfigureAwait(false);

        if (!finish.Succeeded)
        {
            return Refused(context, attempt, login, returnUrl, finish.ErrorCode, CmsSignInFailures.NeutralMessage(Provider, CmsName,
                finish.ErrorCode) ?? "The " + CmsName + " sign-in could not be completed. Try again.");
        }

        if (!login)
        {
            // The person's cached state at the mount is dropped after linking, keyed by the id in
            // "D" form, so the new link is seen.
            serving.ForgetPerson(attempt.SubjectId!.Value.ToString("D"));

            return Results.Redirect(CmsLinkCallback.CompletionUrl(context.Request, Provider, attempt: null, error: null, linked: true, mountKey: attempt.MountKey, popup: PopupOf(attempt), flow: LinkPurpose));
        }

        var principal = finish.Principal!;

        // Only a login issues the runtime cookie; a link leaves the session that is already signed
        // in as it is.
        await context.SignInAsync("Ixrovik.RuntimeCookie",
            principal, new AuthenticationProperties { AllowRefresh = true }).ConfigureAwait(false);

        if (IxrovikSession.TryGetSubjectId(principal, out var accountId))
            serving.ForgetPerson(accountId.ToString("D"));

        return Results.Redirect(CmsSignInLink.CompletionRedirect(Provider, returnUrl));
    }

    /// <summary>
    /// A refused login goes back to the login page with an error code; a refused link started from a popup answers the
    /// popup, and any other refused link ends on the link-completion endpoint with the error code.
    /// </summary>
    private IResult Refused(HttpContext context, OAuthAttemptRecord attempt, bool login, string returnUrl, string? code, string sentence)
    {
        if (login)
        {
            // Codes with no neutral message are replaced by the provider name, so unknown codes
            // never reach the login page.
            return Results.Redirect(LoginFailure(CmsSignInFailures.NeutralMessage(Provider, CmsName, code) is null ? Provider : code!, returnUrl));
        }

        // A popup gets a 200 page it can read, because a redirect would not reach the window that
        // opened it.
        if (attempt.Popup)
        {
            return CmsLinkCallback.PopupRefusal(Provider, CmsName + " did not link your account", attempt.MountKey, 200,
                code, sentence, attempt.PopupAttempt);
        }

        return Results.Redirect(CmsLinkCallback.CompletionUrl(context.Request, Provider, attempt: null, error: code, linked: false, mountKey: attempt.MountKey, popup: null, flow: LinkPurpose));
    }

    /// <summary>The popup flow of an attempt started from a popup, or null.</summary>
    private static PopupFlow? PopupOf(OAuthAttemptRecord attempt)
        => attempt.Popup ? new PopupFlow(attempt.PopupAttempt) : null;

    /// <summary>The app's login URL for a given error code, with the return page intact.</summary>
    private static string LoginFailure(string code, string returnUrl)
        => QueryHelpers.AddQueryString("/ixrovik/auth/login", new Dictionary<string, string?>
        {
            ["error"] = code, ["returnUrl"] = returnUrl
        });

    /// <summary>
    /// The page answering a callback that cannot be finished: wrong or repeated state, an unknown, ended or expired
    /// attempt, or another browser.
    /// </summary>
    private IResult NotHere()
        => new Page(StatusCodes.Status400BadRequest, AuthPageLayout.Render(CmsName + " sign-in · Ixrovik",
            "<h1>This sign-in cannot be finished here</h1><p class=\"lead\" data-testid=\"connector-sign-in-refused\">"
            + $"A {WebUtility.HtmlEncode(CmsName)} sign-in is finished only once, and only in the browser it was started in. "
            + "Start it again in Ixrovik.</p><p><a href=\"/ixrovik\">Go to Ixrovik</a></p>", null));

    private sealed class Page(int status, string html) : IResult
    {
        public Task ExecuteAsync(HttpContext httpContext)
        {
            // Status and headers have to be set before the body is written.
            httpContext.Response.StatusCode  = status;
            httpContext.Response.ContentType = "text/html; charset=utf-8";
            // A refusal page is never cached and sends no Referer that could carry the callback's
            // query.
            httpContext.Response.Headers.CacheControl = "no-store";
            httpContext.Response.Headers["Referrer-Policy"] = "no-referrer";

            return httpContext.Response.WriteAsync(html, httpContext.RequestAborted);
        }
    }

    /// <summary>
    /// Every provider logs under this class's full name, not under the provider.
    /// </summary>
    private static ILogger Logger(IServiceProvider services)
        => services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(ConnectorPersonSignIn).FullName!);
}

/// <summary>
/// Registers and maps the connector-brokered sign-ins: per provider the link start, the callback and the
/// link-completion endpoint.
/// </summary>
public static class ConnectorPersonSignInRegistration
{
    /// <summary>
    /// Registers the provider's <see cref="IConnectorLinkRedeemer{TSettings}"/>, its <see cref="ConnectorPersonSignIn"/>,
    /// its <see cref="ILeadSignIn"/> and, once, the <see cref="ConnectorSignOut"/> sign-out participant.
    /// </summary>
    /// <typeparam name="TSettings">The provider's settings type.</typeparam>
    public static IServiceCollection AddConnectorPersonSignIn<TSettings, TRedeemer>(
        this IServiceCollection services, string provider, string cmsName)
        where TSettings : class
        where TRedeemer : class, IConnectorLinkRedeemer<TSettings>
    {
        ArgumentNullException.ThrowIfNull(services);
        // Provider names appear in routes, cookie paths and attempt rows, so they may not be
        // blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        ArgumentException.ThrowIfNullOrWhiteSpace(cmsName);

        services.AddSingleton<IConnectorLinkRedeemer<TSettings>, TRedeemer>();

        services.AddSingleton(sp => new ConnectorPersonSignIn(new MountConnectorSignInTargets<TSettings>(sp, provider, cmsName)));
        // The lead sign-in looks up its ConnectorPersonSignIn by provider name, so two
        // registrations with the same provider name would leave only the first one reachable.
        services.AddSingleton<ILeadSignIn>(sp => new ConnectorLeadSignIn(Of(sp, provider), sp));

        // One sign-out participant, however many brokered sign-ins are registered.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ISignOutParticipant, ConnectorSignOut>());

        return services;
    }

    /// <summary>Every brokered sign-in this host carries.</summary>
    internal static IEnumerable<ConnectorPersonSignIn> SignIns(IServiceProvider services)
        => services.GetServices<ConnectorPersonSignIn>();

    /// <summary>
    /// The anonymous paths of every brokered sign-in: the callback and the completion endpoint of each provider.
    /// Empty unless a brokered sign-in was registered.
    /// </summary>
    internal static IEnumerable<string> PublicPaths(IServiceProvider services)
        => SignIns(services).SelectMany(signIn => (string[]) [
            ConnectorSignInPaths.Callback(signIn.Provider),
            CmsSignInPaths.Completion(signIn.Provider)]);

    /// <summary>
    /// Maps, per provider, the link start, the callback and the completion endpoint.
    /// </summary>
    internal static IEndpointRouteBuilder MapConnectorPersonSignIn(this IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        foreach (var signIn in SignIns(app.ServiceProvider))
        {
            var provider = signIn.Provider;

            // Each request looks up its own instance by provider; the loop variable is copied
            // first so that each lambda captures its own provider.
            app.MapGet(ConnectorSignInPaths.LinkStartPattern(provider), (HttpContext context, string mountKey)
                => Of(context.RequestServices, provider).StartLinkAsync(context, mountKey));
            app.MapGet(ConnectorSignInPaths.Callback(provider), (HttpContext context)
                => Of(context.RequestServices, provider).CallbackAsync(context));
            app.MapGet(CmsSignInPaths.Completion(provider), CmsSignInEndpoints.WriteCompletionAsync);
        }

        return app;
    }

    private static ConnectorPersonSignIn Of(IServiceProvider services, string provider)
        => SignIns(services).First(signIn => string.Equals(signIn.Provider, provider, StringComparison.Ordinal));
}
