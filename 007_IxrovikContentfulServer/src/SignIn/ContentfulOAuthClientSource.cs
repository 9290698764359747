/*
 * Finds the OAuth client credentials for Contentful sign-in. Credentials in the bound options win;
 * otherwise the stored apps settings record is read, and it is used only when it carries a client
 * secret. Each result records its source, plus the revision and update time when it came from
 * settings. ContentfulOAuthClients.Source returns a registered IContentfulOAuthClientSource if
 * there is one, and builds the default source otherwise.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Ixrovik.Contentful.Server.Mounts;

namespace Ixrovik.Contentful.Server.SignIn;

internal sealed record ContentfulOAuthClient(string ClientId, string? ClientSecret, string Source, int? Revision, DateTime? UpdatedAtUtc)
{
  public const string ConfigurationSource = "configuration";
  public const string SettingsSource = "settings";
  public const string ResolvedPerRequest = "resolved-per-request";
  public static readonly string CallbackPath = Ixrovik.Server.Security.SignIn.CmsSignInPaths.Callback(ContentfulLoginPipeline.VaultProvider);

  /// <summary>
  /// Builds an absolute URI from the request's scheme, host and path base followed by the shared
  /// callback path, so an app mounted under a path base gets that prefix in the redirect too.
  /// </summary>
  public static string? RedirectUri(Microsoft.AspNetCore.Http.HttpRequest request) =>
      $"{request.Scheme}://{request.Host}{request.PathBase}{CallbackPath}";
}

internal sealed class ContentfulOAuthClientSource(IOptions<ContentfulSignInOptions> options, IServiceProvider services) : IContentfulOAuthClientSource
{
  public async Task<ContentfulOAuthClient?> GetAsync(CancellationToken cancellationToken)
  {
    var configured = FromConfiguration(options.Value);
    if (configured is not null)
      return configured;

    var settings = ContentfulStorage.Apps(services);
    if (settings is null)
      return null;

    // A settings record without a client secret is treated the same as no record, and the result
    // is null.
    var record = await settings.GetAsync(string.Empty, cancellationToken).ConfigureAwait(false);
    return record?.ClientSecret is null ? null : new(record.ClientId, record.ClientSecret, ContentfulOAuthClient.SettingsSource, record.Revision, record.UpdatedAtUtc);
  }

  /// <summary>
  /// Both client id and secret must be non-blank. Only the id is trimmed; the secret is passed on
  /// exactly as configured, with no revision or update time.
  /// </summary>
  internal static ContentfulOAuthClient? FromConfiguration(ContentfulSignInOptions contentful) =>
      !string.IsNullOrWhiteSpace(contentful.ClientId) && !string.IsNullOrWhiteSpace(contentful.ClientSecret)
          ? new(contentful.ClientId!.Trim(), contentful.ClientSecret, ContentfulOAuthClient.ConfigurationSource, null, null)
          : null;
}

internal static class ContentfulOAuthClients
{
  /// <summary>
  /// A source registered in the container takes priority; the fallback needs the options to be
  /// registered, or GetRequiredService throws.
  /// </summary>
  public static IContentfulOAuthClientSource Source(IServiceProvider services) =>
      services.GetService<IContentfulOAuthClientSource>() ?? new ContentfulOAuthClientSource(services.GetRequiredService<IOptions<ContentfulSignInOptions>>(), services);
}
