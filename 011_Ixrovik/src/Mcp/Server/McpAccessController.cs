/*
 * Serves the JSON endpoints for MCP access administration: listing and revoking OAuth grants,
 * reporting server status, deleting registered clients, and reading or patching the access
 * settings and static client list. Every action checks authorization first. Ordinary users may
 * list and revoke only grants whose subject matches the ambient subject id. Client, settings and
 * static-client actions go through RequireAdministrator. Grants and clients come from OAuthStore,
 * and revocation follow-up work goes through McpGrantRevocationService. Live settings are read
 * from the provider, and editable settings from the settings store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.SessionState;
using Newtonsoft.Json;
using Ixrovik.Mcp.OAuth;
using Ixrovik.Mcp.Server;
using Ixrovik.Models;
using Ixrovik.Settings;

namespace Ixrovik.Mcp.Server;

/// <summary>
/// Read-only session access means concurrent requests from one session are not serialized behind an
/// exclusive session lock.
/// </summary>
[SessionState( SessionStateBehavior.ReadOnly )]
public class McpAccessController : BaseController
{
	private readonly McpAccessSettingsProvider _settingsProvider;
	private readonly IMcpAccessSettingsStore _settingsStore;
	private readonly OAuthStore _store;
	private readonly McpGrantRevocationService _revocation;
	private readonly IAgentToolStore _toolStore;
	private readonly IAgentSkillStore _skillStore;
	/// <summary>
	/// These three dependencies are optional; SettingsAnswer and ToolFolders handle them being null
	/// by passing null or empty sources on.
	/// </summary>
	private readonly IAgentSettingsDocumentService _settingsDocuments;

	public McpAccessController(
		McpAccessSettingsProvider settingsProvider,
		IMcpAccessSettingsStore settingsStore,
		OAuthStore store,
		McpGrantRevocationService revocation,
		IAgentToolStore toolStore = null,
		IAgentSkillStore skillStore = null,
		IAgentSettingsDocumentService settingsDocuments = null )
	{
		_settingsProvider = settingsProvider;
		_settingsStore = settingsStore;
		_store = store;
		_revocation = revocation;
		_toolStore = toolStore;
		_skillStore = skillStore;
		_settingsDocuments = settingsDocuments;
	}

	private static string CurrentUserName => AmbientUser.UserName;

	/// <summary>
	/// May be blank, and the grant actions then treat the caller as owning no grants.
	/// </summary>
	private static string CurrentSubjectId => AmbientUser.SubjectId;

	[HttpGet]
	public async Task<ActionResult> Grants( bool all = false )
	{
		if ( !IsAuthorized() )
		{
			return new HttpUnauthorizedResult();
		}

		var administrator = IsAmbientAdministrator();
		// The all flag is honoured only for administrators, so a non-administrator asking for all
		// still gets only their own grants.
		var showAll = all && administrator;
		// Returns an empty list instead of falling through, because a null subject is what this
		// action passes to ask for every grant.
		if ( !showAll && string.IsNullOrWhiteSpace( CurrentSubjectId ) )
		{
			return JsonResult( new List<McpGrantDto>() );
		}

		var grants = await _store.ListGrantsAsync( showAll ? null : CurrentSubjectId, false );
		// The stored scope string is parsed into an array, and the grant's SubjectId is exposed as
		// AccountId.
		return JsonResult( grants.Select( g => new McpGrantDto
		{
			GrantId = g.GrantId,
			ClientName = g.ClientName,
			ClientId = g.ClientId,
			ClientKind = g.ClientKind,
			AccountId = g.SubjectId,
			UserName = g.UserName,
			Scopes = McpScopes.Parse( g.Scopes ).ToArray(),
			AskBeforeWrites = g.AskBeforeWrites,
			CreatedAt = g.CreatedAt,
			LastUsedAt = g.LastUsedAt
		} ).ToList() );
	}

	[HttpPost]
	public async Task<ActionResult> Revoke( [JsonModelBinder] RevokeGrantRequest request )
	{
		if ( !IsAuthorized() )
		{
			return new HttpUnauthorizedResult();
		}

		// Guid.Empty covers both a missing grantId and one the binder could not parse.
		if ( request == null || request.GrantId == Guid.Empty )
		{
			return ErrorResult( HttpStatusCode.BadRequest, "grantId is required" );
		}

		var grant = await _store.GetGrantAsync( request.GrantId );
		if ( grant == null )
		{
			return ErrorResult( HttpStatusCode.NotFound, "Connection not found" );
		}

		// Administrators may revoke any grant; anyone else needs a non-blank subject id equal to
		// the grant's, ignoring case, so a blank id never matches a blank owner.
		if ( !IsAmbientAdministrator() &&
			(string.IsNullOrWhiteSpace( CurrentSubjectId ) ||
				!string.Equals( grant.SubjectId, CurrentSubjectId, StringComparison.OrdinalIgnoreCase )) )
		{
			return ErrorResult( HttpStatusCode.Forbidden, "This connection belongs to another user" );
		}

		// The reason string records who revoked the grant by user name.
		await _revocation.RevokeAsync( grant.GrantId, "Revoked by " + CurrentUserName );

		return JsonResult( new SuccessResponse { Success = true } );
	}

	[HttpGet]
	public async Task<ActionResult> Status()
	{
		if ( !IsAuthorized() )
		{
			return new HttpUnauthorizedResult();
		}

		var settings = _settingsProvider.Get();
		// A configured base URL wins after trimming spaces and trailing slashes; otherwise scheme,
		// host and port come from the request, and if neither resolves, ServerUrl stays null.
		var publicBaseUrl = !string.IsNullOrWhiteSpace( settings.PublicBaseUrl )
			? settings.PublicBaseUrl.Trim().TrimEnd( '/' )
			: Security.PublicRequestUrlResolver.Resolve( Request )?.GetLeftPart( UriPartial.Authority );

		var administrator = IsAmbientAdministrator();
		var status = new McpStatusDto
		{
			Enabled = settings.Enabled && settings.HasSecret,
			ServerUrl = publicBaseUrl == null ? null : publicBaseUrl + "/ixrovik/mcp",
			WriteScopeEnabled = settings.WriteScopeEnabled,
			AgentsScopeEnabled = settings.AgentsScopeEnabled,
			DynamicRegistrationEnabled = settings.DcrEnabled,
			Problems = administrator ? GetProblems( settings ) : Array.Empty<string>()
		};

		if ( administrator )
		{
			var clients = await _store.ListClientsAsync();
			// Stored clients are keyed by the base64url form of their client id hash, which
			// DeleteClient accepts back. Static clients from the settings get a null key and kind
			// "Static", so they can only be removed through DeleteStaticClient.
			status.Clients = clients.Select( c => new McpClientDto
			{
				ClientKey = Security.SignedTokenHelper.Base64UrlEncode( c.ClientIdHash ),
				ClientId = c.ClientId,
				ClientName = c.ClientName,
				Kind = c.Kind,
				CreatedAt = c.CreatedAt,
				LastSeenAt = c.LastSeenAt
			} ).Concat( settings.StaticClients.Select( s => new McpClientDto
			{
				ClientKey = null,
				ClientId = s.ClientId,
				ClientName = s.ClientName,
				Kind = "Static"
			} ) ).ToArray();
		}

		return JsonResult( status );
	}

	/// <summary>
	/// Copies the provider's problem list and puts the missing base URL warning first, but only for
	/// requests that are not local.
	/// </summary>
	private string[] GetProblems( McpAccessSettings settings )
	{
		var problems = new List<string>( settings.Problems );
		if ( string.IsNullOrWhiteSpace( settings.PublicBaseUrl ) && !Request.IsLocal )
		{
			problems.Insert( 0, "Public Base Url is empty, so MCP clients cannot connect from outside this server." );
		}

		return problems.ToArray();
	}

	[HttpPost]
	public async Task<ActionResult> DeleteClient( [JsonModelBinder] DeleteClientRequest request )
	{
		var guard = RequireAdministrator();
		if ( guard != null )
		{
			return guard;
		}

		byte[] hash;
		// The key must decode to exactly 32 bytes; anything else, including a null request, is a
		// 400.
		if ( request == null || !Security.SignedTokenHelper.TryBase64UrlDecode( request.ClientKey, out hash ) || hash.Length != 32 )
		{
			return ErrorResult( HttpStatusCode.BadRequest, "clientKey is required" );
		}

		// Grants are revoked in the store first. Each returned grant id then gets
		// AfterRevokedAsync, and only after that is the client itself deleted.
		var revoked = await _store.RevokeGrantsForClientAsync( hash, "Client deleted by " + CurrentUserName );
		foreach ( var grantId in revoked )
		{
			await _revocation.AfterRevokedAsync( grantId );
		}

		await _store.DeleteClientAsync( hash, "Client deleted by " + CurrentUserName );

		return JsonResult( new SuccessResponse { Success = true } );
	}

	[AcceptVerbs( "GET", "POST" )]
	public async Task<ActionResult> Settings()
	{
		var guard = RequireAdministrator();
		if ( guard != null )
		{
			return guard;
		}

		// GET only returns the current settings; POST applies a patch first and then returns the
		// refreshed view.
		if ( string.Equals( Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase ) )
		{
			var body = await ReadRequestBodyAsync();
			McpAccessSettingsUpdate update;
			try
			{
				// An empty body and a body of JSON null both leave update null and end in the 400
				// below.
				update = string.IsNullOrWhiteSpace( body ) ? null : JsonConvert.DeserializeObject<McpAccessSettingsUpdate>( body );
			}
			catch ( JsonException )
			{
				return ErrorResult( HttpStatusCode.BadRequest, "The settings are not valid JSON" );
			}

			if ( update == null )
			{
				return ErrorResult( HttpStatusCode.BadRequest, "A settings object is required" );
			}

			// ToPatch reports problems through its out value; when there are any, the store is not
			// touched.
			var patch = update.ToPatch( out var problems );
			if ( problems != null )
			{
				return ValidationFailed( problems );
			}

			_settingsStore.Update( patch );
		}

		return JsonResult( SettingsAnswer() );
	}

	/// <summary>
	/// Combines the editable stored settings with live facts: whether the provider found a signing
	/// secret, and a base URL suggested from this request. Options draws on the tool and skill
	/// stores, the tool folders, and role names supplied through a delegate.
	/// </summary>
	private McpAccessSettingsDto SettingsAnswer()
	{
		var settings = McpAccessSettingsDto.From( _settingsStore.Get(), _settingsStore.GetStaticClients() );
		settings.SigningSecretFound = _settingsProvider.Get().HasSecret;
		settings.SuggestedPublicBaseUrl = Security.PublicRequestUrlResolver.Resolve( Request )?.GetLeftPart( UriPartial.Authority );
		settings.Options = McpAccessSettingsOptionsReader.Read( _toolStore?.GetAll(), _skillStore?.GetAll( true ), ToolFolders(), () => Users.RoleDirectory.GetAllNames() );
		return settings;
	}

	private IEnumerable<( Guid Id, Guid? ParentId, string Name )> ToolFolders()
	{
		if ( _settingsDocuments == null )
		{
			return Enumerable.Empty<( Guid Id, Guid? ParentId, string Name )>();
		}

		try
		{
			// ToList runs inside the try, so a failure while enumerating the folders is caught
			// here too, and a folder lookup failure never fails the settings response.
			return _settingsDocuments.GetFolders( "agent-tools" ).Select( folder => ( folder.Id, folder.ParentId, Name: folder.Name ) ).ToList();
		}
		catch ( Exception )
		{
			return Enumerable.Empty<( Guid Id, Guid? ParentId, string Name )>();
		}
	}

	[HttpPost]
	public ActionResult SaveStaticClient( [JsonModelBinder] McpStaticClientDto request )
	{
		var guard = RequireAdministrator();
		if ( guard != null )
		{
			return guard;
		}

		if ( request == null || string.IsNullOrWhiteSpace( request.ClientId ) )
		{
			return ErrorResult( HttpStatusCode.BadRequest, "clientId is required" );
		}

		// Blanks are dropped, entries trimmed, and exact duplicates removed after trimming; for
		// example [" a ", "a", ""] becomes ["a"].
		var redirectUris = (request.RedirectUris ?? new List<string>())
			.Where( uri => !string.IsNullOrWhiteSpace( uri ) )
			.Select( uri => uri.Trim() )
			.Distinct( StringComparer.Ordinal )
			.ToList();
		foreach ( var redirectUri in redirectUris )
		{
			// The first unacceptable URI aborts the save with a 400, and nothing is stored.
			if ( !RedirectUriMatcher.IsAcceptableRedirectUri( redirectUri ) )
			{
				return ErrorResult( HttpStatusCode.BadRequest, "Redirect URI \"" + redirectUri + "\" must be https or a loopback http address." );
			}
		}

		var client = new McpStaticClientConfig
		{
			Id = request.Id.HasValue && request.Id.Value != Guid.Empty ? new SettingsId( request.Id.Value ) : SettingsId.Empty,
			ClientId = request.ClientId.Trim(),
			ClientName = request.ClientName?.Trim() ?? string.Empty,
			RedirectUris = redirectUris,
			Confidential = request.Confidential,
			ClientSecretConnectionStringName = request.ClientSecretConnectionStringName?.Trim() ?? string.Empty
		};

		try
		{
			if ( client.Id.IsEmpty )
			{
				client.Id = _settingsStore.CreateStaticClient( client );
			}
			else
			{
				_settingsStore.UpdateStaticClient( client );
			}
		}
		catch ( InvalidOperationException ex )
		{
			// The store signals conflicts with InvalidOperationException, which becomes a 409
			// carrying its message.
			return ErrorResult( HttpStatusCode.Conflict, ex.Message );
		}

		return JsonResult( new { id = client.Id.Value } );
	}

	[HttpPost]
	public ActionResult DeleteStaticClient( [JsonModelBinder] DeleteStaticClientRequest request )
	{
		var guard = RequireAdministrator();
		if ( guard != null )
		{
			return guard;
		}

		if ( request == null || request.Id == Guid.Empty )
		{
			return ErrorResult( HttpStatusCode.BadRequest, "id is required" );
		}

		_settingsStore.DeleteStaticClient( new SettingsId( request.Id ) );

		return JsonResult( new SuccessResponse { Success = true } );
	}

	private ContentResult ValidationFailed( string problems )
	{
		// Keeps IIS from replacing the 400 body with its own error page; Summary and Details carry
		// the same text.
		Response.TrySkipIisCustomErrors = true;
		Response.StatusCode = (int)HttpStatusCode.BadRequest;

		return JsonResult( new SettingsValidationError { Summary = problems, Details = problems } );
	}

	/// <summary>
	/// Returns null when the caller may proceed; otherwise returns the result to send back, 401 for
	/// an unauthorized caller and 403 for a non-administrator.
	/// </summary>
	private ActionResult RequireAdministrator()
	{
		if ( !IsAuthorized() )
		{
			return new HttpUnauthorizedResult();
		}

		if ( !IsAmbientAdministrator() )
		{
			return ErrorResult( HttpStatusCode.Forbidden, "Administrators only" );
		}

		return null;
	}

	private async Task<string> ReadRequestBodyAsync()
	{
		// Rewinds first, because earlier request processing may already have read the stream to
		// its end.
		Request.InputStream.Position = 0;
		using ( var reader = new StreamReader( Request.InputStream ) )
		{
			return await reader.ReadToEndAsync();
		}
	}

	[PreserveNames]
	public sealed class SettingsValidationError
	{
		public string Summary { get; set; }

		public string Details { get; set; }
	}

	public sealed class RevokeGrantRequest
	{
		[JsonProperty( "grantId" )]
		public Guid GrantId { get; set; }
	}

	public sealed class DeleteClientRequest
	{
		[JsonProperty( "clientKey" )]
		public string ClientKey { get; set; }
	}

	public sealed class DeleteStaticClientRequest
	{
		[JsonProperty( "id" )]
		public Guid Id { get; set; }
	}

	[PreserveNames]
	public sealed class McpGrantDto
	{
		public Guid GrantId { get; set; }
		public string ClientName { get; set; }
		public string ClientId { get; set; }
		public string ClientKind { get; set; }
		public string AccountId { get; set; }
		public string UserName { get; set; }
		public string[] Scopes { get; set; }
		public bool AskBeforeWrites { get; set; }
		public DateTime CreatedAt { get; set; }
		public DateTime? LastUsedAt { get; set; }
	}

	[PreserveNames]
	public sealed class McpClientDto
	{
		public string ClientKey { get; set; }
		public string ClientId { get; set; }
		public string ClientName { get; set; }
		public string Kind { get; set; }
		public DateTime? CreatedAt { get; set; }
		public DateTime? LastSeenAt { get; set; }
	}

	[PreserveNames]
	public sealed class McpStatusDto
	{
		public bool Enabled { get; set; }
		public string ServerUrl { get; set; }
		public bool WriteScopeEnabled { get; set; }
		public bool AgentsScopeEnabled { get; set; }
		public bool DynamicRegistrationEnabled { get; set; }
		public string[] Problems { get; set; }
		public McpClientDto[] Clients { get; set; }
	}

	[PreserveNames]
	public sealed class StaticClientSaved
	{
		public Guid Id { get; set; }
	}
}
