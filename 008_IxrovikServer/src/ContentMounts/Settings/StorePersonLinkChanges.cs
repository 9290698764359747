using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Ixrovik.Server.Security;
using Ixrovik.Users;

namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>Tells a person's browsers that one of their links changed: they hear <see cref="MessageType"/> with the
/// live store identifiers of the link's scope. The message element is a stable contract
/// (<c>{provider, scope, storeIds}</c>).</summary>
internal sealed class StorePersonLinkChanges : IPersonLinkChanges
{
	/// <summary>
	/// Browsers listen for this exact string, so renaming it breaks their handlers.
	/// </summary>
	internal const string MessageType = "personal-link-changed";

	private readonly IServiceProvider _services;
	private readonly ILogger<StorePersonLinkChanges> _logger;

	public StorePersonLinkChanges(IServiceProvider services, ILogger<StorePersonLinkChanges> logger)
	{
		_services = services;
		_logger = logger;
	}

	public async Task ChangedAsync(Guid subjectId, string provider, string scope, CancellationToken cancellationToken)
	{
		try
		{
			IRealtimeBroadcaster? broadcaster = _services.GetService<IRealtimeBroadcaster>();
			// With no realtime broadcaster registered, the change goes unannounced and silently.
			if (broadcaster is null)
			{
				return;
			}

			// The person's connections are addressed by the user name of their directory account.
			IUserDirectory? directory = _services.GetService<IUserDirectory>();
			// The subject is passed in "D" form, hyphenated with no braces.
			UserDirectoryEntry? person = directory is null ? null : await directory.FindBySubjectIdAsync(subjectId.ToString("D")).ConfigureAwait(false);
			if (person is null)
			{
				// No account to address: there is nobody to tell.
				_logger.LogInformation("The link change of subject {SubjectId} ({Provider}) names no account to tell.", subjectId, provider);
				return;
			}

			// These are read after the change, so browsers get the stores as they stand now.
			IReadOnlyList<string> storeIds = await PersonLinkEndpoints.StoreIdsOfAsync(_services, provider, scope).ConfigureAwait(false);
			// Member names provider, scope and storeIds form the contract; renaming them breaks
			// clients.
			broadcaster.SendMessageToUser(MessageType, new { provider, scope, storeIds }, person.UserName);
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			// The link change itself already happened; only the notice is lost.
			_logger.LogWarning(exception, "The link change of subject {SubjectId} ({Provider}) could not be sent to the person's editors.", subjectId, provider);
		}
	}
}
