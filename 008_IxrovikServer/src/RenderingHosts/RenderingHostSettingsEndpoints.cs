using System.Security.Claims;

using Microsoft.AspNetCore.Http;

using Ixrovik.Server.Security;
using Ixrovik.UrlProviders;

namespace Ixrovik.Server.RenderingHosts;

/// <summary>
/// The administrator API under /ixrovik/rendering-hosts/settings (RENDERING_HEAD_ROUTING.md,
/// Phase 5). Application-global entries the admin registers and edits here persist in the Ixrovik
/// SQL database and take effect on the next resolution, with no restart and no file access.
///
/// Administrator-only throughout: reads check the administrator role, and every mutation passes
/// the separate mutation guard before reaching a handler. Config-declared entries win a name
/// collision; the view reports which configuration key shadows a stored head.
/// </summary>
internal static class RenderingHostSettingsEndpoints
{
	internal const string GroupPath = "/ixrovik/rendering-hosts/settings";

	public static void MapRenderingHostSettings(this WebApplication app)
	{
		var group = app.MapGroup(GroupPath);
		group.MapGet("", ListAsync);
		group.MapPost("", SaveAsync);
		group.MapPost("/{name}/delete", DeleteAsync);
		group.MapGet("/{name}/head-env", HeadEnvironmentAsync);

		// Mount-scoped defaults for the Control Panel add-head dialog (RENDERING_HEAD_ROUTING.md,
		// Phase 6b). A read, but administrator-only: it may probe the provider's control plane,
		// so it must never be world-reachable. The path word stays non-provider-specific: other
		// providers register behind the same interface.
		group.MapGet("/{providerKind}-defaults", MountDefaultsAsync);
	}

	private static async Task<IResult> ListAsync(HttpContext context, CancellationToken cancellationToken)
	{
		if (!context.User.IsAdministrator())
			return Results.Forbid();

		RenderingHostSettingsStore? store = Store(context);

		// Without SQL the admin UI renders the requirement plainly instead of offering a form
		// that cannot persist.
		if (store is null)
			return RequiresSql();

		IRenderingHostRegistry? registry = context.RequestServices.GetService<IRenderingHostRegistry>();

		IReadOnlyList<StoredRenderingHost> heads = await store.GetAllAsync(cancellationToken).ConfigureAwait(false);
		return Results.Ok(heads.Select(head => Public(head, registry)).ToArray());
	}

	private static async Task<IResult> SaveAsync(HttpContext context, RenderingHostSaveRequest request)
	{
		if (AdministratorRequests.RefuseMutation(context) is { } refused)
			return refused;

		if (!TrySubject(context.User, out Guid subjectId))
			return Results.Unauthorized();

		RenderingHostSettingsStore? store = Store(context);
		if (store is null)
			return RequiresSql();

		if (request.Head is null)
			return Refused("A rendering head is required.");

		try
		{
			// Names are normalized before the lookup so that "Docs " and "docs" resolve to the
			// same stored row, and its secrets carry over.
			string normalizedName = (request.Head.Name ?? "").Trim().ToLowerInvariant();
			StoredRenderingHost? existing = await store.GetAsync(normalizedName, context.RequestAborted).ConfigureAwait(false);

			// Secrets are merged before normalization, so a save that omits a secret keeps the
			// stored one instead of clearing it.
			var secrets = new RenderingHostSecrets(
				Merge(request.EditorSecret, existing?.Secrets.EditorSecret),
				Merge(request.PreviewKey, existing?.Secrets.PreviewKey));

			RenderingHostSettings settings = RenderingHostSettingsRules.Normalize(request.Head, secrets);

			// ExpectedRevision makes the save optimistic: a stale revision raises the conflict
			// exception and nothing is written.
			StoredRenderingHost saved = await store.SaveAsync(settings, secrets, request.ExpectedRevision,
				subjectId, context.RequestAborted).ConfigureAwait(false);

			(context.RequestServices.GetService<IRenderingHostRegistry>() as RenderingHostRegistry)?.Invalidate();

			// Never echoes editor_secret or preview_key back to a client that already knows the
			// row's name (Security/SECURITY_SCHEMA.md §8).
			IRenderingHostRegistry? registry = context.RequestServices.GetService<IRenderingHostRegistry>();
			return Results.Ok(Public(saved, registry));
		}
		catch (ArgumentException ex)
		{
			// Validation failures from the normalization rules surface as ArgumentException and
			// become a 400 carrying the rule's message.
			return Refused(ex.Message);
		}
		catch (RenderingHostRevisionConflictException ex)
		{
			return Results.Conflict(new
			{
				summary = "The rendering host changed elsewhere",
				details = ex.Message,
				currentRevision = ex.CurrentRevision,
			});
		}
	}

	private static async Task<IResult> DeleteAsync(HttpContext context, string name, RenderingHostDeleteRequest request)
	{
		if (AdministratorRequests.RefuseMutation(context) is { } refused)
			return refused;

		RenderingHostSettingsStore? store = Store(context);
		if (store is null)
			return RequiresSql();

		try
		{
			// The name is trimmed and lowercased the same way as on save, so a delete matches the
			// stored row whatever the casing in the URL.
			await store.DeleteAsync((name ?? "").Trim().ToLowerInvariant(), request.ExpectedRevision,
				context.RequestAborted).ConfigureAwait(false);

			(context.RequestServices.GetService<IRenderingHostRegistry>() as RenderingHostRegistry)?.Invalidate();
			return Results.NoContent();
		}
		catch (RenderingHostRevisionConflictException ex)
		{
			return Results.Conflict(new
			{
				summary = "The rendering host changed elsewhere",
				details = ex.Message,
				currentRevision = ex.CurrentRevision,
			});
		}
	}

	/// <summary>
	/// The mount-scoped add-head defaults (<c>GET &lt;providerKind&gt;-defaults?mountKey=</c>,
	/// RENDERING_HEAD_ROUTING.md, Phase 6b): the head name, mode, site bindings and route prefix a
	/// fresh host on the named mount would take, or the provider's summary of why there is no
	/// suggestion. Suggestions only: editable in the dialog, never authoritative — the save rules
	/// stand.
	/// </summary>
	private static async Task<IResult> MountDefaultsAsync(HttpContext context, string providerKind,
		string mountKey)
	{
		if (!context.User.IsAdministrator())
			return Results.Forbid();

		// Resolve by kind, not a hard-coded type: another provider's default computer registers
		// under the same interface and surfaces without touching this handler.
		IRenderingHostMountDefaults? defaults = context.RequestServices.GetServices<IRenderingHostMountDefaults>()
			.FirstOrDefault(candidate => string.Equals(candidate.ProviderKind, providerKind, StringComparison.Ordinal));

		if (defaults is null)
			return Results.NotFound();

		RenderingHostMountDefaultsAnswer result = await defaults.DefaultsForAsync(mountKey, context.RequestAborted).ConfigureAwait(false);
		RenderingHostMountDefaults? value = result.Defaults;

		// Without a suggestion the summary still goes out, under the answer's own status, so the
		// dialog can show it instead of a bare failure.
		if (value is null)
			return Results.Json(new { Summary = result.Summary, Details = result.Details }, statusCode: result.Status);

		return Results.Ok(new
		{
			Name = HeadName(value.MountKey),
			value.Mode,
			value.Sites,
			Additional = Array.Empty<string>(),
			value.Route,
			value.MountKey,
		});
	}

	/// <summary>
	/// The resolved head's environment as dotenv lines, for the CLI's <c>head env-pull</c>
	/// (Phase 5): <c>NAME=value</c> lines in a fixed order, origin first. When the head has a
	/// mount key, the mount-line providers (<see cref="IRenderingHostMountEnvironment"/>,
	/// Phase 6a) are asked in turn and the first one that answers supplies the appended lines.
	/// Administrator-only: the values include the head's editor secret and preview key. Never
	/// cached (a secret-bearing response).
	/// </summary>
	private static async Task<IResult> HeadEnvironmentAsync(HttpContext context, string name)
	{
		if (!context.User.IsAdministrator())
			return Results.Forbid();

		RenderingHostSettingsStore? store = Store(context);
		if (store is null)
			return RequiresSql();

		StoredRenderingHost? head = await store.GetAsync((name ?? "").Trim().ToLowerInvariant(),
			context.RequestAborted).ConfigureAwait(false);

		if (head is null)
			return Results.NotFound();

		// Set before the body is written; the response carries the editor secret and preview key.
		context.Response.Headers.CacheControl = "no-store";

		// Null means no provider answered; the providers are tried in registration order and the
		// first non-null answer wins, even when that answer is an empty list.
		IReadOnlyList<string>? mountLines = null;
		if (head.Settings.MountKey is { } mountKey)
		{
			foreach (IRenderingHostMountEnvironment environment in context.RequestServices.GetServices<IRenderingHostMountEnvironment>())
			{
				mountLines = await environment.LinesForAsync(mountKey, context.RequestAborted).ConfigureAwait(false);
				if (mountLines is not null) break;
			}
		}

		// The origin comes from the request's scheme and host, so a proxied call gets whatever
		// host the proxy forwarded.
		string origin = $"{context.Request.Scheme}://{context.Request.Host}";

		return Results.Ok(new
		{
			Name = head.Settings.Name,
			Env = HeadEnvironment(head, origin, context.Request.PathBase, mountLines),
		});
	}

	/// <summary>
	/// The env-pull dotenv content, deterministic for a given head: <c>IXROVIK_ORIGIN</c> always,
	/// then the routing entries for the head's mode — proxy: <c>IXROVIK_RENDERING_PROXY_PATH</c>,
	/// <c>NEXT_PUBLIC_BASE_PATH</c> and <c>NEXT_PUBLIC_BASE_URL</c> under the proxy path; hosted:
	/// <c>NEXT_PUBLIC_BASE_URL</c> with a trailing slash — then the secret and mount lines. Missing
	/// secrets drop their lines.
	/// </summary>
	internal static string HeadEnvironment(StoredRenderingHost head, string origin, string pathBase,
		IReadOnlyList<string>? mountLines)
	{
		var builder = new System.Text.StringBuilder();
		var lines = new List<string>
		{
			$"IXROVIK_ORIGIN={origin}",
		};

		RenderingHostSettings settings = head.Settings;
		if (settings.Mode == "proxy")
		{
			string renderPath = "/ixrovik/proxy/" + settings.Name;
			lines.Add($"IXROVIK_RENDERING_PROXY_PATH={renderPath}");
			lines.Add($"NEXT_PUBLIC_BASE_PATH={renderPath}");
			lines.Add($"NEXT_PUBLIC_BASE_URL={origin}{pathBase}{renderPath}/");
		}
		else
		{
			// The trailing slash is deliberate: the client redirects a trailing-slashless URL.
			lines.Add($"NEXT_PUBLIC_BASE_URL={settings.Url}/");
		}

		string? editorSecret = head.Secrets.EditorSecret;
		if (editorSecret is { Length: > 0 })
			lines.Add($"IXROVIK_EDITOR_SECRET={editorSecret}");

		string? previewKey = head.Secrets.PreviewKey;
		if (previewKey is { Length: > 0 })
			lines.Add($"IXROVIK_PREVIEW_KEY={previewKey}");

		if (mountLines is not null)
			lines.AddRange(mountLines);

		// Lines are joined with '\n' and no '\r', and every line ends with one, including the
		// last.
		foreach (string line in lines)
			builder.Append(line).Append('\n');

		return builder.ToString();
	}

	/// <summary>The administrator view of a head: secrets reduce to presence, never echoed.</summary>
	private static object Public(StoredRenderingHost head, IRenderingHostRegistry? registry)
	{
		// The registry may be absent; ShadowedBy is then always null.
		RenderingHostEntry? entry = registry?.FindByName(head.Settings.Name);

		return new
		{
			head.Settings,
			EditorSecretSet = !string.IsNullOrEmpty(head.Secrets.EditorSecret),
			PreviewKeySet = !string.IsNullOrEmpty(head.Secrets.PreviewKey),
			head.Revision,
			head.UpdatedAtUtc,

			// The config key of a shadowing file declaration; null when SQL owns the name or no
			// head resolves under it at all.
			ShadowedBy = entry is not null && !string.Equals(entry.Origin, "settings", StringComparison.Ordinal)
				? entry.ConfigurationKey
				: null,
		};
	}

	/// <summary>
	/// A valid settings-head name derived from a provider mount key (RENDERING_HEAD_ROUTING.md,
	/// Phase 6b): lowercased, runs of disallowed characters collapsed to a single dash, trailing
	/// dash(es) trimmed, the a-z start and 32-character bounds enforced. Collisions are rejected
	/// at save.
	/// </summary>
	internal static string HeadName(string mountKey)
	{
		var builder = new System.Text.StringBuilder();

		// Example: "EU West/Prod__1" becomes "eu-west-prod-1". A leading separator is dropped
		// because no dash is added while the builder is empty.
		foreach (char original in mountKey.ToLowerInvariant())
		{
			if ((original is >= 'a' and <= 'z') || (original is >= '0' and <= '9'))
			{
				builder.Append(original);
			}
			else if (builder.Length > 0 && builder[^1] != '-')
			{
				builder.Append('-');
			}
		}

		string name = builder.ToString().TrimEnd('-');

		// A key with no letters or digits, or an empty key, falls back to "head".
		if (name.Length == 0)
			return "head";

		// A name starting with a digit gets a prefix, so "9lives" becomes "head-9lives".
		if (!(name[0] is >= 'a' and <= 'z'))
			name = "head-" + name;

		// Truncation comes after prefixing, so the 32-character cap includes "head-". Trimming
		// again stops the cut from leaving a trailing dash.
		if (name.Length > 32)
			name = name[..32].TrimEnd('-');

		return name;
	}

	/// <summary>
	/// Request secret semantics (Security/SECURITY_SCHEMA.md §8): null means "leave unchanged", the
	/// empty string means "clear".
	/// </summary>
	private static string? Merge(string? requested, string? stored) =>
		requested is null ? stored : (requested.Length == 0 ? null : requested);

	private static RenderingHostSettingsStore? Store(HttpContext context)
	{
		try
		{
			// An InvalidOperationException here is treated as "no SQL store"; callers then answer
			// with RequiresSql.
			return context.RequestServices.GetService<RenderingHostSettingsStore>();
		}
		catch (InvalidOperationException)
		{
			return null;
		}
	}

	internal static IResult RequiresSql() =>
		Results.Conflict(new
		{
			Summary = "Requires SQL",
			Details = "Rendering heads registered in the app require the Ixrovik SQL connection string.",
		});

	internal static IResult Refused(string details, string summary = "The rendering host was not saved") =>
		Results.BadRequest(new
		{
			summary,
			details,
		});

	/// <summary>
	/// A missing or non-GUID subject claim fails the parse; the save then returns 401 even for an
	/// administrator.
	/// </summary>
	private static bool TrySubject(ClaimsPrincipal principal, out Guid subjectId) =>
		Guid.TryParse(principal.FindFirstValue("ixrovik:subject_id"), out subjectId);
}
