using System;
using System.IO;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Changes;
using Ixrovik.Integrations;
using Ixrovik.Media;
using Ixrovik.Hosting;
using Ixrovik.Providers;
using Ixrovik.Server;
using Ixrovik.Server.Capture;
using Ixrovik.Server.Media;
using Ixrovik.Server.Content;
using Ixrovik.Server.Content.Webhooks;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.Host;
using Ixrovik.Server.Preview;
using Ixrovik.Server.ProjectionRetirement;
using Ixrovik.Server.DevSeed;
using Ixrovik.Server.RenderingHosts;
using Ixrovik.Server.Security;
using Ixrovik.Server.Security.SignIn;
using Ixrovik.Server.Startup;
using Ixrovik.Server.Web;
using Ixrovik.Server.Web.Mvc.Hosting;
using Ixrovik.Users;

namespace Ixrovik.Server;

/// <summary>
/// Registrations that must run right after <see cref="WebApplication.CreateBuilder"/> — before host startup — to bind the content runtime.
/// </summary>
public static partial class IxrovikServerServices
{
    /// <summary>
    /// Registers the runtime host services: MVC, editor frontend serving, the content event bus, database migration,
    /// the editor services, data protection, runtime authentication and sign-in, preview, capture, webhooks and component thumbnails.
    /// </summary>
    public static WebApplicationBuilder AddIxrovikServer(this WebApplicationBuilder builder)
    {
        // Passing null selects the default ServicesConfigurator for the editor services.
        return AddIxrovikServer(builder, configureEditorServices: null);
    }

    /// <summary>
    /// A non-null configureEditorServices replaces the default ServicesConfigurator entirely rather
    /// than adding to it. The host container is configured before anything here resolves a service.
    /// </summary>
    public static WebApplicationBuilder AddIxrovikServer(this WebApplicationBuilder builder, Action<IServiceCollection>? configureEditorServices)
    {
        // Build-time and scope validation are both off, so a missing dependency or a scoped
        // service taken from a singleton surfaces only when that service is first resolved, not at
        // Build().
        builder.Host.UseDefaultServiceProvider(options =>
        {
            options.ValidateOnBuild = false;
            options.ValidateScopes = false;
        });

        builder.Services.AddIxrovikMvc();

        // Production serves the editor from the embedded bundle configured in
        // IxrovikServerInit; the dev frontend proxy is gated to Development.
        IxrovikServerApp.AddEditorFrontendServing(builder.Services);

        // LLO 002 slice 3: the neutral item-icon source and the shared thumbnail resolver consumed
        // by every renderer (editor preview, publish, HTML/XSLT view render, Studio). One neutral
        // source → one renderer per catalog entry → one model.
        // LLO 011 slice 3: bundled icons now ship as IconDefinition records (a fixed 16×16 viewBox +
        // a label) in a shared ISvgIconRegistry, so the icon catalog and the Studio InstallIcon
        // materializer read from ONE neutral source (the catalog has no Server-side SVG dependency).
        builder.Services.AddSingleton<NeutralIconSource>();
        builder.Services.AddSingleton<ContentIconResolver>();

        // LLO 002 slice 4: the ICMS-style icon catalog read by Studio's optional web-UI panel —
        // every available rendering as an icon-label pair, each carrying its SVG thumbnail.
        builder.Services.AddSingleton<IContentIconCatalog, ContentIconCatalog>();

        builder.Services.AddHttpClient("Runtime.RenderingProxy")
            .ConfigurePrimaryHttpMessageHandler(RenderingProxyEndpoints.CreateHandler);

        // TryAdd keeps an event bus registered earlier; otherwise the process-wide instance is
        // shared with code that uses ContentEventBus.Instance directly.
        builder.Services.TryAddSingleton<IContentEventBus>(_ => ContentEventBus.Instance);

        // Log every publish event so the hot-reload chain is observable at the publisher side.
        builder.Services.AddHostedService<ContentEventBusLogSinkInitializer>();

        // LDB 003: bring the Ixrovik SQL schema to the current version on startup so the data
        // foundation carries no deployment partition number. Idempotent vN+1 migration.
        builder.Services.AddHostedService<DatabaseMigrationInit>();

        // Read from configuration before the editor services register, because the key repository,
        // review-link keys, preview, capture, webhooks and thumbnails below all need it.
        string? ixrovikConnection = IxrovikConnectionString(builder.Configuration);

        // LCH 001 §3.4 / D2 / H1: the runtime has no database-free state, so Ixrovik SQL is
        // required; there is nothing to run without it.
        if (string.IsNullOrWhiteSpace(ixrovikConnection))
        {
            throw new HostCoreBootRefusedException(
                "The Ixrovik SQL database connection is not configured. Set ConnectionStrings:ixrovik " +
                "(or IXROVIK_CONNECTIONSTRING / ConnectionStrings:master) — the runtime host does not run without its database.", null);
        }

        // Publishes the resolved string process-wide, so code that reads only the environment
        // variable sees the same database even when the value came from ConnectionStrings:ixrovik
        // or ConnectionStrings:master.
        Environment.SetEnvironmentVariable("IXROVIK_CONNECTIONSTRING", ixrovikConnection);

        bool ixrovikServicesRegistered = false;

        try
        {
            if (configureEditorServices is null)
            {
                new ServicesConfigurator().Configure(builder.Services);
            }
            else
            {
                configureEditorServices(builder.Services);
            }

            // Set only when the editor service registration returned without throwing; it reaches
            // IxrovikServerInit below, so a failure after this point still reports the core
            // services as registered.
            ixrovikServicesRegistered = true;

            // MCP/CLI write surface (TSI 001) drives production agent runs through the
            // same orchestrated engine as the Studio routes; the service resolves lazily,
            // so the orchestrator need not be constructed during service configuration.
            builder.Services.AddSingleton<IInMemoryApprovalService>(sp => sp.GetRequiredService<AgentOrchestrator>());

            builder.Services.Configure<WebFetchOptions>(
                builder.Configuration.GetSection("Ixrovik:Ai:WebFetch"));
            // Replace swaps out any WebFetchTrust the editor services registered, so the trusted
            // prefixes always come from Ixrovik:Ai:WebFetch.
            builder.Services.Replace(ServiceDescriptor.Singleton(sp =>
            {
                WebFetchOptions options = sp.GetRequiredService<IOptions<WebFetchOptions>>().Value;
                return new WebFetchTrust(options.TrustedUrlPrefixes);
            }));

            builder.Services.AddIxrovikSqlSettings(builder.Configuration, builder.Environment.ContentRootPath);

            // TSI 050 slice 1: composed before the registry probes this registration.
            builder.Services.AddRenderingHostSettings();

            // TryAdd leaves a registry from the editor services in place.
            builder.Services.TryAddSingleton<IContentStoreRegistry, InMemoryContentStoreRegistry>();
            builder.Services.AddSingleton<IContentIntegrationRegistry, ContentIntegrationRegistry>();
            builder.Services.AddSingleton<IMediaResolver, ContractMediaResolver>();
        }
        catch (Exception ex)
        {
            // A failure in this block is written to stderr and swallowed, so boot continues
            // without the later registrations in the try. AddIxrovikServerInit supplies an empty
            // content store registry for that case.
            Console.Error.WriteLine($"[Ixrovik.Server] Ixrovik ServicesConfigurator failed: {ex}");
        }

        // LMB §4.2: canonical content writes stamp a durable write generation
        // ahead of the broadcast publish, so a collaborating studio's fetch
        // converges on the published snapshot.
        builder.Services.AddSingleton<IContentWriteFeedback, EditorContentWriteFeedback>();

        builder.Services.AddHttpContextAccessor();
        builder.Services.Configure<RuntimeSecurityOptions>(
            builder.Configuration.GetSection("Ixrovik:Security"));
        builder.Services.PostConfigure<RuntimeSecurityOptions>(options =>
        {
            options.BootstrapAdmin.Password ??= Environment.GetEnvironmentVariable("IXROVIK_BOOTSTRAP_ADMIN_PASSWORD");
            string? bootstrapUserName = Environment.GetEnvironmentVariable("IXROVIK_BOOTSTRAP_ADMIN_USERNAME");
            if (!string.IsNullOrWhiteSpace(bootstrapUserName)) options.BootstrapAdmin.UserName = bootstrapUserName;
            options.Oidc.ClientSecret = UseEnvironmentSecretWhenMissing(
                options.Oidc.ClientSecret,
                Environment.GetEnvironmentVariable("IXROVIK_OIDC_CLIENT_SECRET"));
        });
        // Stable application name so the key ring is readable across restarts and instances in a deployment;
        // the repository actually persisting keys is registered right below.
        builder.Services.AddDataProtection().SetApplicationName("Ixrovik.Server");
        // The key repository needs the connection string captured here, so keys live in Ixrovik
        // SQL rather than the default file store. The repository is created from configured
        // options, so the logger factory comes from the built container.
        builder.Services.AddOptions<Microsoft.AspNetCore.DataProtection.KeyManagement.KeyManagementOptions>()
            .Configure<ILoggerFactory>((options, loggerFactory) => options.XmlRepository =
                new SqlDataProtectionKeyRepository(ixrovikConnection, loggerFactory.CreateLogger<SqlDataProtectionKeyRepository>()));

        // LCO 004 decision 8: review-link verification keys are SQL data (appSettings row,
        // sealed under the app's DataProtection). The DP repository is read at Build(), so
        // the composition runs at registration time — reads are synchronous here and
        // writes (rotation) persist asynchronously through the same repository.
        StoredReviewLinkSigningKey.Compose(builder.Services, ixrovikConnection);
        // Registered after the signing key composition it reads from.
        builder.Services.AddSingleton<ReviewScopeSigningKeys>();

        bool useDevelopmentCookie = RuntimeCookieProfile.UseDevelopmentProfile(builder);

        RuntimeOidcOptions runtimeOidc = builder.Configuration
            .GetSection("Ixrovik:Security:Oidc")
            .Get<RuntimeOidcOptions>()
            ?? new RuntimeOidcOptions();
        // This mirrors the PostConfigure above, because the OIDC handler needs its values now, at
        // registration, not from the options pipeline. A configured secret wins; the environment
        // value fills in only when the configured one is null or whitespace.
        runtimeOidc.ClientSecret = UseEnvironmentSecretWhenMissing(
            runtimeOidc.ClientSecret,
            Environment.GetEnvironmentVariable("IXROVIK_OIDC_CLIENT_SECRET"));
        // Refuses boot early when OIDC is switched on without the two values the handler cannot
        // work without; a disabled section needs neither.
        if (runtimeOidc.Enabled &&
            (string.IsNullOrWhiteSpace(runtimeOidc.Authority) || string.IsNullOrWhiteSpace(runtimeOidc.ClientId)))
        {
            throw new InvalidOperationException("OIDC is enabled, but Authority or ClientId is missing.");
        }

        AuthenticationBuilder runtimeAuthentication = builder.Services
            .AddAuthentication(authentication =>
            {
                authentication.DefaultAuthenticateScheme = "Ixrovik.RuntimeCookie";
                authentication.DefaultChallengeScheme = "Ixrovik.RuntimeCookie";
                authentication.DefaultSignInScheme = "Ixrovik.RuntimeCookie";
            })
            .AddCookie("Ixrovik.RuntimeCookie", cookie =>
            {
                // The __Host- prefix makes browsers accept the cookie only with Secure, Path=/ and
                // no Domain. The development profile drops the prefix because it may run over
                // plain HTTP with SameAsRequest.
                cookie.Cookie.Name = useDevelopmentCookie ? "Ixrovik.RuntimeAuth.Dev" : "__Host-Ixrovik.RuntimeAuth";
                cookie.Cookie.Path = "/";
                cookie.Cookie.HttpOnly = true;
                cookie.Cookie.SameSite = SameSiteMode.Strict;
                cookie.Cookie.SecurePolicy = useDevelopmentCookie
                    ? CookieSecurePolicy.SameAsRequest
                    : CookieSecurePolicy.Always;
                // Eight hours with sliding expiration: each request past the halfway point
                // reissues the cookie, so an active session never lapses while an idle one ends
                // eight hours after its last renewal.
                cookie.ExpireTimeSpan = TimeSpan.FromHours(8);
                cookie.SlidingExpiration = true;
                cookie.LoginPath = "/ixrovik/auth/login";
                cookie.EventsType = typeof(RuntimeCookieAuthenticationEvents);

                // LDB 108: SignInAsync(…, Scheme.Capture) carries its scheme through this
                // forwarding selector so exchanged /capture sessions persist in their OWN
                // encrypted cookie instead of the runtime one.
                cookie.ForwardDefaultSelector = Capture.CaptureAuthentication.Select;
            });
        runtimeAuthentication.AddIxrovikCaptureAuthentication();

        if (runtimeOidc.Enabled)
        {
            runtimeAuthentication.AddOpenIdConnect("Ixrovik.Oidc", options =>
            {
                options.SignInScheme = "Ixrovik.RuntimeCookie";
                options.Authority = runtimeOidc.Authority;
                options.ClientId = runtimeOidc.ClientId;
                options.ClientSecret = runtimeOidc.ClientSecret;
                options.RequireHttpsMetadata = runtimeOidc.RequireHttpsMetadata;
                options.ResponseType = OpenIdConnectResponseType.Code;
                // Authorization-code flow with PKCE. Tokens are not saved in the cookie, and
                // inbound claim mapping is off, so claims keep their raw names such as "sub",
                // "email" and "preferred_username", which the lookups below depend on.
                options.UsePkce = true;
                options.SaveTokens = false;
                options.GetClaimsFromUserInfoEndpoint = true;
                options.MapInboundClaims = false;
                // The defaults are cleared before scopes are added. "openid profile" goes in as
                // one entry and yields the same space-separated scope string as two entries would.
                options.Scope.Clear();
                options.Scope.Add("openid profile");
                options.Scope.Add("email");
                options.Events = new OpenIdConnectEvents
                {
                    OnTokenValidated = async context =>
                    {
                        // The pair that addresses a provider account — the provider's issuer and
                        // subject claims from its signed response; token internals are never read
                        // (ICMS 007). A missing subject cannot create or link one, so it ends the
                        // sign-in rather than provisioning a user keyed by nothing.
                        string? issuer = context.SecurityToken.Issuer ?? context.Principal?.FindFirst("iss")?.Value;
                        // The token's own issuer and subject are preferred; the principal's raw
                        // "iss" and "sub" claims are read only when the token leaves them null.
                        string? subject = context.SecurityToken.Subject ?? context.Principal?.FindFirst("sub")?.Value;
                        if (string.IsNullOrWhiteSpace(issuer) || string.IsNullOrWhiteSpace(subject))
                        {
                            context.Fail("The identity provider did not issue an issuer and subject.");
                            return;
                        }

                        // Safe to dereference: reaching here means the subject or issuer came from
                        // the token or principal, and OnTokenValidated runs with a validated
                        // principal.
                        ClaimsPrincipal external = context.Principal!;
                        RuntimeUserStore runtimeUsers = context.HttpContext.RequestServices
                            .GetRequiredService<RuntimeUserStore>();
                        // The display name falls back from preferred_username to name. The last
                        // flag decides whether an unknown issuer/subject pair may create a user or
                        // must already be linked.
                        RuntimeUserRecord? provisioned = await runtimeUsers.GetOrProvisionExternalUserAsync(
                            issuer,
                            subject,
                            external.FindFirst("preferred_username")?.Value ?? external.FindFirst("name")?.Value,
                            external.FindFirst("name")?.Value,
                            external.FindFirst("email")?.Value,
                            runtimeOidc.JustInTimeProvisioning,
                            context.HttpContext.RequestAborted).ConfigureAwait(false);
                        // A null result covers both an unlinked identity when just-in-time
                        // provisioning is off and a refused provisioning; a disabled user is
                        // turned away the same way.
                        if (provisioned is null || provisioned.IsDisabled)
                        {
                            context.Fail("The external identity is not linked to an enabled Ixrovik user.");
                            return;
                        }

                        // The provider's principal is replaced wholesale, so only claims built
                        // from the Ixrovik user record reach the runtime cookie, not provider
                        // claims.
                        context.Principal = RuntimePrincipalFactory.Create(provisioned, "Ixrovik.Oidc");

                        // External sign-in counts like local sign-in: profiles report real sign-in
                        // activity instead of null (US-16). Best-effort — recording never fails
                        // the sign-in itself.
                        await SignInRecording.RecordAsync(
                            runtimeUsers,
                            provisioned.SubjectId,
                            context.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>()
                                .CreateLogger(typeof(RuntimeUserStore).FullName!)).ConfigureAwait(false);
                    },
                    OnRemoteFailure = context =>
                    {
                        // HandleResponse stops the default error page and exception, so every
                        // remote failure, including user cancellation at the provider, lands on
                        // the login page with error=oidc.
                        context.HandleResponse();
                        context.Response.Redirect("/ixrovik/auth/login?error=oidc");
                        return Task.CompletedTask;
                    },
                };
            });
        }

        builder.Services.AddAuthorization();
        builder.Services.AddAntiforgery(antiforgery =>
        {
            // Uses the same __Host- and development-profile rules as the runtime cookie, so login
            // CSRF protection works over HTTP only in development.
            antiforgery.Cookie.Name = useDevelopmentCookie ? "Ixrovik.LoginCsrf.Dev" : "__Host-Ixrovik.LoginCsrf";
            antiforgery.Cookie.Path = "/";
            antiforgery.Cookie.HttpOnly = true;
            antiforgery.Cookie.SameSite = SameSiteMode.Strict;
            antiforgery.Cookie.SecurePolicy = useDevelopmentCookie
                ? CookieSecurePolicy.SameAsRequest
                : CookieSecurePolicy.Always;
        });
        builder.Services.AddSingleton<RuntimeUserStore>();

        // LCO 001 slice 2: the AccountId → user-id lookup the Ixrovik host's review-person
        // resolver consumes.
        builder.Services.AddSingleton<RuntimeAccountIdDirectory>();
        // A forwarding factory gives the concrete type and the interface one shared instance; a
        // second AddSingleton with an implementation type would create two.
        builder.Services.AddSingleton<IAccountIdDirectory>(sp => sp.GetRequiredService<RuntimeAccountIdDirectory>());

        // LCO 010: one startup pass opens non-system accounts that predate objectGuid (the
        // migration adds a latent column only) and hands the directory an AccountId source.
        builder.Services.AddSingleton<AccountIdBackfillService>();
        // Same pattern for a hosted service: the host runs the singleton others can inject, not a
        // separate copy.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<AccountIdBackfillService>());
        builder.Services.AddSingleton<AdministratorSetup>();
        builder.Services.AddSingleton<IExternalUserProvisioner>(sp => sp.GetRequiredService<RuntimeUserStore>());
        builder.Services.AddSingleton<ISignInRecorder>(sp => sp.GetRequiredService<RuntimeUserStore>());

        // TSI 044 slice 3: the grant store behind the admin grant-management endpoints and the
        // WAR-003 expiry enforcement. This seam hangs off the runtime user store rather than
        // constructing its own instance.
        builder.Services.AddSingleton<ICmsAdministratorGrants>(sp => sp.GetRequiredService<RuntimeUserStore>());
        builder.Services.AddHostedService<CmsAdministratorGrantExpiry>();

        // WAR-010 / OPS-5: the CMS token source behind the in-process client; Server-only
        // vault/health capabilities ride the same singleton without widening WAR-009.
        builder.Services.AddSingleton<RuntimeLinkedCmsTokenStore>();
        // All three token interfaces resolve to the one RuntimeLinkedCmsTokenStore, so vault
        // writes and health reports reach the same state the token source reads.
        builder.Services.AddSingleton<ILinkedCmsTokenSource>(sp => sp.GetRequiredService<RuntimeLinkedCmsTokenStore>());
        builder.Services.AddSingleton<ILinkedCmsTokenVault>(sp => sp.GetRequiredService<RuntimeLinkedCmsTokenStore>());
        builder.Services.AddSingleton<ILinkedCmsTokenHealthSink>(sp => sp.GetRequiredService<RuntimeLinkedCmsTokenStore>());

        // WAR-006 / US-9: end-of-assignment enforcement. Revocation events, the per-token
        // predicate install (via the source's normalization seam), and the time sweep that expires
        // endAt assignments even while the consuming chain is quiet.
        builder.Services.AddSingleton<LinkedAccountEnds>();
        builder.Services.AddHostedService<LinkedAccountEndSweep>();

        // LCO 012 slice 2: the Server-side applied identity-inventory stream. Create/end
        // inventory rows are already updated by SqlCmsLinkedPersonService before it emits
        // PersonLinkedChanged / PersonLinkedEnded; this singleton turns those seam facts into
        // IInventoryChange on the shared ContentUpdates production line after post-commit
        // application. Initializer retries claim application until the host is live.
        builder.Services.AddSingleton<IPersonLinkChanges, StorePersonLinkChanges>();

        // LCO 012 slice 3: one AccountEnds instance shared by ISignInService and the
        // request-boundary account-active check. The inventory row still decides outward-facing
        // presence lanes after the presentation probe resolves.
        builder.Services.AddSingleton<AccountEnds>();

        // WAR-008: the CMS adapter reads the shared vault so the connection pool and the
        // one-time v2 migration work behind the interface, not in it; the remote operations
        // resolve the Studio singleton on demand (registered just below).
        builder.Services.AddSingleton<ICmsLinkedPeople, VaultLinkedPeople>();

        // WAR-007 / US-4: the lead sign-in boundary.
        // Options drive the Studio-wide enablement gate and the recorded consent text; the
        // group itself stays data-driven (its slot is configured in Studio's Lead Capture).
        builder.Services.Configure<LeadSignInOptions>(
            builder.Configuration.GetSection("Ixrovik:Security:LeadSignIn"));
        builder.Services.AddSingleton<LeadSignIn>();

        // TSI 046 slice 2: INTEGRATION-mount seams.
        builder.Services.AddSingleton<IContentIntegrationInfo, LeadSignInDescription>();

        builder.Services.AddSingleton<RotatingCredentialRefresher>();
        // Scoped because EventsType resolves the events class from the request services on each
        // authentication.
        builder.Services.AddScoped<RuntimeCookieAuthenticationEvents>();
        builder.Services.AddSingleton<RuntimeUserContext>();
        builder.Services.AddSingleton<RuntimeUserDirectory>();
        builder.Services.AddSingleton<IUserDirectory>(sp => sp.GetRequiredService<RuntimeUserDirectory>());
        builder.Services.AddSingleton<RuntimeSignInService>();

        // Replace, not Add, so the runtime user context overrides any IUserContext or
        // IActingSubjectAccessor the editor service registration put in place, and both interfaces
        // share one instance.
        builder.Services.Replace(ServiceDescriptor.Singleton<IUserContext>(sp => sp.GetRequiredService<RuntimeUserContext>()));
        builder.Services.Replace(ServiceDescriptor.Singleton<IActingSubjectAccessor>(sp => sp.GetRequiredService<RuntimeUserContext>()));
        builder.Services.AddSingleton<ISignInService>(sp => sp.GetRequiredService<RuntimeSignInService>());
        builder.Services.AddHostedService<RuntimeSecurityBootstrapService>();

        // LCO 007 slice 2: the preview-security subsystem (snapshot store, expiring mint,
        // verifier) and LCO 008: the capture host applying argon-hashed codes — designer
        // rows in local SQL; the identity persister writes dependent rows only.
        builder.Services.AddIxrovikPreview(builder.Configuration, ixrovikConnection);
        builder.Services.AddIxrovikCapture(builder.Configuration, ixrovikConnection);

        // LDB 105: the webhook subsystem — SQL-backed definitions/outbox, signing, bounded
        // delivery. Fire-and-forget: nothing registered here gates boot or the durable write.
        builder.Services.AddIxrovikContentWebhooks(ixrovikConnection);
        builder.Services.AddContentServiceReadGrants();

        // TSI 042 slice 2: per-rendering-definition creator thumbnails — the rendering-item
        // UI route, the listing query, and the browse cache live in the hosting process.
        builder.Services.AddIxrovikComponentThumbnails(ixrovikConnection);

        // Static hand-off read by the init hosted service; it stays false when the editor service
        // registration threw.
        IxrovikServerInit.IxrovikServicesRegistered = ixrovikServicesRegistered;
        return builder;
    }

    /// <summary>
    /// Runs content store seeding / discovery on startup; registered before the editor site init.
    /// Call after <see cref="AddIxrovikServer(WebApplicationBuilder)"/>.
    /// </summary>
    public static WebApplicationBuilder AddIxrovikServerInit(this WebApplicationBuilder builder)
    {
        // Supply an empty registry if the runtime registrations did not already (e.g. failed
        // companion setup); when AddIxrovikServer ran, TryAdd leaves its registry in place.
        builder.Services.TryAddSingleton<IContentStoreRegistry, InMemoryContentStoreRegistry>();
        // The catalog is the registry instance itself, so both views always agree; TryAdd keeps
        // any catalog already registered.
        builder.Services.TryAddSingleton<IContentStoreCatalog>(sp => sp.GetRequiredService<IContentStoreRegistry>());

        builder.Services.AddHostedService<IxrovikServerInit>();

        // SCH 003 slice 3: once the providers are live, logically delete the blobs the
        // cleanup worker recorded as orphaned.
        builder.Services.AddHostedService<BlobCleanupLogWorker>();

        // PRE 008 W5 tranche 10: retired-production-version projection retirement — the
        // contracted settling, transition, and bounded deletion run as one startup step,
        // so the stale-ready window discipline can read the table without racing retirement.
        builder.Services.AddHostedService<ProjectionRetirementInit>();

        // DVX 002 spec 2: merge text-file settings leaves deployed before the database
        // bootstrap existed into the SQL catalog on startup.
        builder.Services.AddHostedService<DevSettingsSeedInit>();

        return builder;
    }

    public static string? UseEnvironmentSecretWhenMissing(string? configuredSecret, string? environmentSecret)
    {
        // The configured value wins unless it is null, empty or whitespace. For example, ("", "s")
        // returns "s" and ("c", "s") returns "c". The environment value may itself be null.
        return string.IsNullOrWhiteSpace(configuredSecret) ? environmentSecret : configuredSecret;
    }
}
