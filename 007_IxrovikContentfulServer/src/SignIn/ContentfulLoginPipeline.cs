/*
 * Turns a Contentful user JSON document into user info and a display profile, and works out which
 * space and environment the sign-in vault targets, with options taking precedence over
 * configuration. RunAsync does no sign-in work itself: it wraps the backchannel client, options,
 * configuration, access token, logger and optional scope resolver in a ContentfulSignInFlow and
 * hands that to the supplied completion.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Http.Extensions;
using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Server.Security.SignIn;

namespace Ixrovik.Contentful.Server.SignIn;

internal sealed record ContentfulVaultTarget(string SpaceId, string Environment);

internal static class ContentfulLoginPipeline
{
  public const string Issuer = "contentful";
  public const string VaultProvider = "contentful";

  public static ContentfulUserInfo? ParseUserInfo(JsonElement root)
  {
    // The user is only usable when "sys.id" exists, is a JSON string and is not blank; anything
    // else yields null rather than an exception.
    if (!root.TryGetProperty("sys", out var sys) || !sys.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(id.GetString()))
      return null;
    return new ContentfulUserInfo(
        id.GetString()!.Trim(),
        ReadString(root, "email"),
        ReadString(root, "firstName"),
        ReadString(root, "lastName"));
  }

  public static ContentfulUserProfile BuildProfile(ContentfulUserInfo info)
  {
    // Blank name parts are dropped and the rest are trimmed, so FirstName " Ada " with LastName
    // null gives "Ada", not "Ada ".
    var name = string.Join(" ", new[] { info.FirstName, info.LastName }.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!.Trim()));
    if (string.IsNullOrWhiteSpace(name))
      name = !string.IsNullOrWhiteSpace(info.Email) ? info.Email!.Trim() : info.Id;
    // The first profile value is the trimmed email when present, otherwise it falls back to the
    // same display name computed above.
    return new ContentfulUserProfile(!string.IsNullOrWhiteSpace(info.Email) ? info.Email!.Trim() : name, name);
  }

  public static ContentfulVaultTarget ResolveVaultTarget(ContentfulSignInOptions options, Microsoft.Extensions.Configuration.IConfiguration configuration)
  {
    var spaceId = FirstNonEmpty(options.SpaceId, configuration["Contentful:SpaceId"]);
    // Environment is never null: with no option and no configuration value it becomes "master".
    var environment = FirstNonEmpty(options.Environment, configuration["Contentful:Environment"]) ?? "master";
    // SpaceId can still be null here when neither source supplies one; ResolveVaultTargets is the
    // caller that screens this out.
    return new ContentfulVaultTarget(spaceId!, environment);
  }

  public static IReadOnlyList<ContentfulVaultTarget> ResolveVaultTargets(ContentfulSignInOptions options, Microsoft.Extensions.Configuration.IConfiguration configuration)
  {
    var target = ResolveVaultTarget(options, configuration);
    // A missing space id yields an empty list rather than a target with no space.
    return string.IsNullOrWhiteSpace(target.SpaceId) ? [] : [target];
  }

  public static Task<CmsSignInOutcome> RunAsync(
      AuthenticationProperties properties,
      HttpClient backchannel,
      ContentfulSignInOptions options,
      Microsoft.Extensions.Configuration.IConfiguration configuration,
      CmsSignInCompletion completion,
      string accessToken,
      Microsoft.Extensions.Logging.ILogger logger,
      IActiveContentfulScopeResolver? scopeResolver = null,
      CancellationToken cancellationToken = default)
  {
    // Checked before the flow is built, so a null completion fails without creating the flow.
    ArgumentNullException.ThrowIfNull(completion);
    return completion.CompleteAsync(
        new ContentfulSignInFlow(backchannel, options, configuration, accessToken, logger, scopeResolver),
        properties,
        cancellationToken);
  }

  private static string? ReadString(JsonElement root, string propertyName) =>
      root.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()?.Trim() : null;

  /// <summary>
  /// Arguments are tried in order, so an option value wins over configuration; blank values are
  /// skipped and the chosen value is trimmed.
  /// </summary>
  private static string? FirstNonEmpty(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
}
