using System;
using Microsoft.AspNetCore.Http;
using Ixrovik.Server.Security.SignIn;

namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>One grant's start, answered right: a full-page visit gets the settings answers, a popup start answers a
/// small page that carries the refusal back to the opener (<see cref="CmsLinkCallback.PopupRefusal"/>).</summary>
public sealed class PersonLinkStartAnswers
{
	private readonly HttpContext _context;
	private readonly string _provider;
	private readonly string _cmsName;

	/// <summary>
	/// Construction goes through For, which validates every argument.
	/// </summary>
	private PersonLinkStartAnswers(HttpContext context, string provider, string cmsName)
	{
		_context = context;
		_provider = provider;
		_cmsName = cmsName;
	}

	public static PersonLinkStartAnswers For(HttpContext context, string provider, string cmsName)
	{
		ArgumentNullException.ThrowIfNull(context);
		// An empty or whitespace provider or CMS name is rejected, since both appear in the
		// refusal page and summary.
		ArgumentException.ThrowIfNullOrWhiteSpace(provider);
		ArgumentException.ThrowIfNullOrWhiteSpace(cmsName);

		return new PersonLinkStartAnswers(context, provider, cmsName);
	}

	/// <summary>The mount key a popup refusal carries back to the editor; null where the provider grants for no
	/// mount.</summary>
	public string? MountKey { get; set; }

	/// <summary>True where the start marked a popup.</summary>
	public bool IsPopup => CmsLinkCallback.IsPopupStart(_context.Request);

	/// <summary>An in-request refusal (<see cref="MountSettingsAnswers.LinkRefused"/>), or the popup page that carries
	/// it.</summary>
	public IResult Refused(int status, string code, string message, params (string Key, object? Value)[] extra) =>
		IsPopup
			? CmsLinkCallback.PopupRefusal(_provider, MountSettingsAnswers.LinkRefusedSummary(_cmsName, status), MountKey, status, code, message, CmsLinkCallback.PopupAttemptOf(_context.Request))
			: MountSettingsAnswers.LinkRefused(_cmsName, status, code, message, extra);

	/// <summary>A mount status read that failed (<see cref="MountSettingsAnswers.MountUnavailable"/>).</summary>
	public IResult Unavailable(string mountKey, Exception exception)
	{
		// A full-page visit logs through MountUnavailable itself; a popup logs here, then returns
		// a 409 refusal page.
		if (!IsPopup)
		{
			return MountSettingsAnswers.MountUnavailable(_context, _cmsName, mountKey, exception);
		}

		MountSettingsAnswers.LogMountUnavailable(_context, _cmsName, mountKey, exception);
		// The popup form carries no exception detail, only the CMS's unavailable message.
		return Refused(StatusCodes.Status409Conflict, "mount-unavailable", MountSettingsAnswers.MountUnavailableMessage(_cmsName));
	}

	/// <summary>The host without a SQL vault (<see cref="MountSettingsAnswers.RequiresSql"/>).</summary>
	public IResult RequiresSql() =>
		IsPopup
			? Refused(StatusCodes.Status503ServiceUnavailable, "requires-sql", MountSettingsAnswers.RequiresSqlMessage(_cmsName))
			: MountSettingsAnswers.RequiresSql(_cmsName);
}
