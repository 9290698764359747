/*
 * Exposes spell-check operations as MVC actions that hand each request to SpellCheckService and
 * return its result as JSON. Every action goes through RunAsync, which checks access first, then
 * awaits the service call and maps exceptions to HTTP errors. Removing words, downloading and
 * reloading dictionaries require an administrator; the other actions need only an authorized user.
 * Session state is disabled, so these requests do not wait on the ASP.NET session lock.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.SessionState;
using Ixrovik.Content.Contracts;

namespace Ixrovik.SpellCheck
{
	/// <summary>
	/// JSON endpoints for spell checking: detection of misspellings, per-word suggestions,
	/// the dictionary word list, custom-word management and the dictionary admin
	/// status/download/reload surface.
	/// </summary>
	[SessionState(SessionStateBehavior.Disabled)]
	public class SpellCheckController : BaseController
	{
		private readonly SpellCheckService _service;
		private readonly ITraceLog _traceLog;

		public SpellCheckController(SpellCheckService service, ITraceLog traceLog)
		{
			_service = service;
			_traceLog = traceLog;
		}

		[HttpPost]
		public Task<ActionResult> Check([JsonModelBinder] SpellCheckRequest request)
		{
			return RunAsync(false, async () => await _service.CheckAsync(request, CancellationToken.None));
		}

		[HttpPost]
		public Task<ActionResult> Suggest([JsonModelBinder] SpellSuggestRequest request)
		{
			return RunAsync(false, async () => await _service.SuggestAsync(request));
		}

		[HttpGet]
		public Task<ActionResult> Words(string language)
		{
			return RunAsync(false, async () => await _service.ListWordsAsync(language));
		}

		[HttpPost]
		public Task<ActionResult> AddWord([JsonModelBinder] SpellCheckWordRequest request)
		{
			// The null check runs before RunAsync, so a null body gets 400 even from a caller who
			// would fail authorization. Check and Suggest have no such guard and pass a null
			// request on to the service.
			if (request == null)
			{
				return Task.FromResult((ActionResult)ErrorResult(HttpStatusCode.BadRequest, "Request cannot be null."));
			}

			// The current user's name is recorded as the word's creator.
			return RunAsync(false, async () => await _service.AddWordAsync(request.Language, request.Word, AmbientUser.UserName));
		}

		[HttpPost]
		public Task<ActionResult> RemoveWord([JsonModelBinder] SpellCheckWordRequest request)
		{
			if (request == null)
			{
				return Task.FromResult((ActionResult)ErrorResult(HttpStatusCode.BadRequest, "Request cannot be null."));
			}

			return RunAsync(true, async () => await _service.RemoveWordAsync(request.Language, request.Word));
		}

		[HttpGet]
		public Task<ActionResult> Status()
		{
			return RunAsync(false, async () => await _service.GetStatusAsync());
		}

		[HttpPost]
		public Task<ActionResult> Download([JsonModelBinder] SpellCheckDownloadRequest request)
		{
			if (request == null)
			{
				return Task.FromResult((ActionResult)ErrorResult(HttpStatusCode.BadRequest, "Request cannot be null."));
			}

			return RunAsync(true, async () => await _service.DownloadAsync(request.DictionaryId, request.Force, CancellationToken.None));
		}

		[HttpPost]
		public Task<ActionResult> Reload()
		{
			return RunAsync(true, async () => await _service.ReloadAsync());
		}

		private async Task<ActionResult> RunAsync<T>(bool requireAdministrator, Func<Task<T>> action)
		{
			// The flag selects the administrator check or the plain authorization check. Failing
			// it returns 401 without invoking the action.
			if (requireAdministrator ? !EnsureAdministrator() : !IsAuthorized())
			{
				return new HttpUnauthorizedResult();
			}

			try
			{
				var result = await action();
				return JsonResult(result);
			}
			catch (SpellCheckRequestException ex)
			{
				// SpellCheckRequestException marks a client error and becomes 400 carrying its
				// message.
				return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
			}
			catch (Exception ex)
			{
				// Any other exception is logged and becomes 500, with its message appended to
				// "Spell check failed: ".
				_traceLog.Error<SpellCheckController>("Spell check request failed.", ex);
				return ErrorResult(HttpStatusCode.InternalServerError, "Spell check failed: " + ex.Message);
			}
		}
	}
}
