/*
 * Serves two routes per CMS settings type: one reads the signed-in person's account link to a
 * mount, and one ends it. Both handlers pass the same gates in order: link permission, mount-key
 * decoding, settings with a token vault, a registered link integration, then mount resolution.
 * Each failing gate short-circuits with its own answer. The read path reports the active vault
 * record and whether another link holds the same ends. The unlink path checks the caller's
 * expected revision and store id, removes the connection through the integration, then reports the
 * end outcome and the remaining store ids.
 */
namespace Ixrovik.Server.ContentMounts.Settings;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Server.Security;

/// <summary>The generic mount-to-account connection endpoints.</summary>
internal static class MountAccountLinkEndpoints
{
   /// <summary>Maps the connection routes.</summary>
   internal static RouteGroupBuilder MapMountAccountLinks<TSettings>(this RouteGroupBuilder group) where TSettings : class
   {
      ArgumentNullException.ThrowIfNull(group);
      // mountKey arrives still in its route form; each handler decodes it itself, so a malformed
      // key becomes a 400 invalid-request answer.
      group.MapGet("/mounts/{mountKey}/my-link", (HttpContext context, string mountKey) => MyLinkAsync<TSettings>(context, mountKey));
      group.MapPost("/mounts/{mountKey}/my-link/unlink", (HttpContext context, string mountKey, MountAccountUnlinkRequest request) => UnlinkAsync<TSettings>(context, mountKey, request));
      return group;
   }

   private static async Task<IResult> MyLinkAsync<TSettings>(HttpContext context, string mountKey) where TSettings : class
   {
      // MayLink turns away anonymous users, limited-preview sessions and an empty subject id; the
      // subject id returned here scopes every vault lookup below.
      if (!MountAccountLinkRule.MayLink(context.User, out var subjectId))
      {
         return Results.Forbid();
      }
      var cmsName = CmsName<TSettings>(context.RequestServices);
      if (!TryDecode(cmsName, ref mountKey, out var invalid))
      {
         return invalid!;
      }
      // A missing settings instance and an unresolvable vault both get the same RequiresSql
      // answer.
      if (MountSettings<TSettings>.Of(context.RequestServices) is not { } settings || Vault(context) is not { } vault)
      {
         return MountSettingsAnswers.RequiresSql(cmsName);
      }
      var links = Links<TSettings>(context);
      // If no IMountAccountLinks is registered for this TSettings, the CMS offers no links, and
      // the answer is 404.
      if (links is null)
      {
         return Results.NotFound();
      }
      try
      {
         var (mount, refused) = await ResolveAsync(context, settings, cmsName, mountKey).ConfigureAwait(false);
         if (mount is null)
         {
            return refused!;
         }
         var target = links.TargetOf(mount);
         // A target with a refusal answers 409 mount-not-linkable, and the refusal text becomes
         // the message.
         if (target.Refusal is { } reason)
         {
            return MountSettingsAnswers.LinkRefused(cmsName, StatusCodes.Status409Conflict, "mount-not-linkable", reason);
         }
         if (!target.Linkable)
         {
            return Results.Ok(new MountAccountLinkAnswer(mount.Summary.MountKey, null, false, mount.Summary.MountRevision, null));
         }
         var link = await ActiveLinkAsync(vault, settings.Provider, target, subjectId, context.RequestAborted).ConfigureAwait(false);
         // partOwner is true only when a link exists and AnotherLinkHoldingAsync names a holder;
         // the secret is passed as a delegate, so it is read only if that lookup calls it.
         var partOwner = link is not null && (await LinkedAccountEnds.AnotherLinkHoldingAsync(vault, link, () => SecretOfAsync(vault, link)).ConfigureAwait(false)).HolderId is not null;
         return Results.Ok(new MountAccountLinkAnswer(
            mount.Summary.MountKey,
            target.StoreId,
            true,
            mount.Summary.MountRevision,
            link is null ? null : MountAccountLinkState.Of(link, partOwner))
         {
            Location = new Dictionary<string, object?>(target.Location, StringComparer.Ordinal)
         });
      }
      catch (InvalidOperationException refusal)
      {
         return MountSettingsAnswers.LinkFailed(context, cmsName, mountKey, refusal, "read");
      }
      catch (SqlException exception)
      {
         return MountSettingsAnswers.StorageFailure(context, exception, "The " + cmsName + " account link could not be read.");
      }
   }

   private static async Task<IResult> UnlinkAsync<TSettings>(HttpContext context, string mountKey, MountAccountUnlinkRequest request) where TSettings : class
   {
      if (!MountAccountLinkRule.MayLink(context.User, out var subjectId))
      {
         return Results.Forbid();
      }
      // Unlike the read route, ending a link also needs request proof, checked right after the
      // permission gate.
      if (AdministratorRequests.RefuseWithoutRequestProof(context) is { } denied)
      {
         return denied;
      }
      var cmsName = CmsName<TSettings>(context.RequestServices);
      if (!TryDecode(cmsName, ref mountKey, out var invalid))
      {
         return invalid!;
      }
      if (MountSettings<TSettings>.Of(context.RequestServices) is not { } settings || Vault(context) is not { } vault)
      {
         return MountSettingsAnswers.RequiresSql(cmsName);
      }
      var links = Links<TSettings>(context);
      if (links is null)
      {
         return Results.NotFound();
      }
      try
      {
         var (mount, refused) = await ResolveAsync(context, settings, cmsName, mountKey).ConfigureAwait(false);
         if (mount is null)
         {
            return refused!;
         }
         var target = links.TargetOf(mount);
         // The mount is loaded afresh and compared with what the caller saw. For example, if
         // ExpectedMountRevision is 4 and the mount is now at 5, the answer is 409 mount-changed
         // with currentMountRevision 5. Store ids compare ordinally, and the target's store id
         // takes precedence over the summary's.
         if (mount.Summary.MountRevision != request.ExpectedMountRevision ||
            !string.Equals(target.StoreId ?? mount.Summary.StoreId, request.ExpectedStoreId, StringComparison.Ordinal))
         {
            return MountChanged(cmsName, mount.Summary.MountRevision);
         }
         if (!target.Linkable)
         {
            // When the target gives no refusal text, a generic "not connected" message naming the
            // mount is built instead.
            return MountSettingsAnswers.LinkRefused(cmsName, StatusCodes.Status409Conflict, "mount-not-linkable", target.Refusal ?? (cmsName + " mount '" + mount.Summary.MountKey + "' is not connected."));
         }
         // From here on, CancellationToken.None is used, so a client disconnect cannot stop the
         // lookup, removal and end handling partway through.
         var link = await ActiveLinkAsync(vault, settings.Provider, target, subjectId, CancellationToken.None).ConfigureAwait(false);
         // The secret is captured before the integration removes the connection and is handed to
         // EndedByThePersonAsync afterwards; a failed read gives null instead of an error.
         var secret = link is null ? null : await SecretOfAsync(vault, link).ConfigureAwait(false);
         var removed = await links.UnlinkAsync(new MountAccountUnlink<TSettings>(mount, target, subjectId, link, vault), CancellationToken.None).ConfigureAwait(false);
         // The end outcome is computed only when the integration reports a removal and a vault
         // link existed; otherwise the answer is AlreadyEnded.
         var outcome = removed && link is not null
            ? await LinkedAccountEnds.EndedByThePersonAsync(context.RequestServices, link, secret).ConfigureAwait(false)
            : LinkEndOutcome.AlreadyEnded;
         var outcomeSpelling = outcome.Spelling;
         // The remaining store ids for this provider and scope are read after the removal, so they
         // reflect the new state.
         var remaining = await PersonLinkEndpoints.StoreIdsOfAsync(context.RequestServices, settings.Provider, target.Scope).ConfigureAwait(false);
         return Results.Ok(new PersonUnlinkAnswer(outcomeSpelling, remaining));
      }
      catch (MountRevisionConflictException conflict)
      {
         // A revision conflict raised during removal gets the same mount-changed answer, carrying
         // the revision from the exception.
         return MountChanged(cmsName, conflict.CurrentMountRevision);
      }
      catch (InvalidOperationException refusal)
      {
         return MountSettingsAnswers.LinkFailed(context, cmsName, mountKey, refusal, "ended");
      }
      catch (SqlException exception)
      {
         return MountSettingsAnswers.StorageFailure(context, exception, "The " + cmsName + " account link could not be ended.");
      }
   }

   /// <summary>
   /// Returns either a mount or a ready answer. An ArgumentException from resolution becomes a 400
   /// answer, and an InvalidOperationException becomes MountUnavailable, so these never reach the
   /// caller's LinkFailed handler.
   /// </summary>
   private static async Task<(MountSettingsTarget<TSettings>? Mount, IResult? Refused)> ResolveAsync<TSettings>(HttpContext context, MountSettings<TSettings> settings, string cmsName, string mountKey) where TSettings : class
   {
      try
      {
         var mount = await settings.ResolveAsync(mountKey, context.RequestAborted).ConfigureAwait(false);
         return (mount, null);
      }
      catch (ArgumentException refused)
      {
         return (null, MountSettingsAnswers.LinkRefused(cmsName, StatusCodes.Status400BadRequest, "invalid-request", refused.Message));
      }
      catch (InvalidOperationException refused)
      {
         return (null, MountSettingsAnswers.MountUnavailable(context, cmsName, mountKey, refused));
      }
   }

   /// <summary>
   /// Takes the first active record for this provider, scope and subject, in whatever order the
   /// vault lists them.
   /// </summary>
   private static async Task<LinkedCmsTokenRecord?> ActiveLinkAsync(ILinkedCmsTokenVault vault, string provider, MountAccountLinkTarget target, Guid subjectId, CancellationToken cancellationToken)
   {
      var records = await vault.ListActiveAsync(provider, target.Scope, subjectId, cancellationToken).ConfigureAwait(false);
      return records.FirstOrDefault();
   }

   /// <summary>
   /// SQL, invalid-operation and cryptographic failures while reading the credential become null,
   /// so an unreadable secret never fails the calling request.
   /// </summary>
   internal static async Task<string?> SecretOfAsync(ILinkedCmsTokenVault vault, LinkedCmsTokenRecord link)
   {
      try
      {
         return (await vault.ReadCredentialAsync(link.Id, CancellationToken.None).ConfigureAwait(false))?.Secret;
      }
      catch (Exception exception) when (exception is SqlException or InvalidOperationException or System.Security.Cryptography.CryptographicException)
      {
         return null;
      }
   }

   private static IResult MountChanged(string cmsName, int currentMountRevision) =>
      MountSettingsAnswers.LinkRefused(cmsName, StatusCodes.Status409Conflict, "mount-changed", "The mount changed after it was loaded.", ("currentMountRevision", currentMountRevision));

   /// <summary>
   /// mountKey is passed by ref so the decoded key replaces the route value for every later step,
   /// including error answers.
   /// </summary>
   private static bool TryDecode(string cmsName, ref string mountKey, out IResult? invalid)
   {
      try
      {
         mountKey = MountRouteKey.Decode(mountKey);
         invalid = null;
         return true;
      }
      catch (ArgumentException refused)
      {
         invalid = MountSettingsAnswers.LinkRefused(cmsName, StatusCodes.Status400BadRequest, "invalid-request", refused.Message);
         return false;
      }
   }

   private static IMountAccountLinks<TSettings>? Links<TSettings>(HttpContext context) where TSettings : class =>
      context.RequestServices.GetService<IMountAccountLinks<TSettings>>();

   /// <summary>
   /// An InvalidOperationException while resolving the vault is mapped to null, just like an
   /// unregistered vault, so callers answer RequiresSql instead of failing.
   /// </summary>
   internal static ILinkedCmsTokenVault? Vault(HttpContext context)
   {
      try
      {
         return context.RequestServices.GetService<ILinkedCmsTokenVault>();
      }
      catch (InvalidOperationException)
      {
         return null;
      }
   }

   /// <summary>
   /// GetRequiredService throws when no integration is registered, and the handlers call this
   /// outside their try blocks, so that error is not turned into a link answer.
   /// </summary>
   private static string CmsName<TSettings>(IServiceProvider services) where TSettings : class =>
      services.GetRequiredService<IMountSettingsIntegration<TSettings>>().CmsName;
}
