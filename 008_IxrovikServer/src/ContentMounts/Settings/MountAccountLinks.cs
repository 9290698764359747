namespace Ixrovik.Server.ContentMounts.Settings;

using System.Security.Claims;
using Microsoft.AspNetCore.Http;

/// <summary>The contract that lets a CMS settings integration connect accounts to its mounts.</summary>
/// <typeparam name="TSettings">The CMS's mount settings.</typeparam>
public interface IMountAccountLinks<TSettings>
{
   /// <summary>Whether connections can be made to this CMS's mounts here.</summary>
   /// <param name="context">The request.</param>
   /// <returns>Yes when they can.</returns>
   bool Available(HttpContext context);

   /// <summary>What names a mount's connection target as they saw it, accepting what the CMS recorded in various forms.</summary>
   /// <param name="mount">The mount.</param>
   /// <returns>The target, naming the others when there is more than one.</returns>
   MountAccountLinkTarget TargetOf(MountSettingsTarget<TSettings> mount);

   /// <summary>Removes the connection in the CMS's configuration, when this person were the only one connected; not when another connection still stands.</summary>
   /// <param name="unlink">The acting person, the mount and its target.</param>
   /// <param name="cancellationToken">Cancels the removal.</param>
   /// <returns>Yes when a connection was removed.</returns>
   Task<bool> UnlinkAsync(MountAccountUnlink<TSettings> unlink, CancellationToken cancellationToken);
}

/// <summary>A mount's connection target as the CMS recorded it, with the form that identifies the mount in connections made here.</summary>
/// <param name="Scope">The spelling whose ends identify the mount here.</param>
/// <param name="OtherScopes">The other spellings this mount was reached under, its own verification covering these ends too.</param>
/// <param name="Location">The CMS's own location for the mount, a connection's annotation that spelling does not change.</param>
/// <param name="StoreId">The store id when the CMS recorded a mount store here; null otherwise.</param>
/// <param name="Refusal">What cannot be connected to, when the target is neither kind.</param>
public sealed record MountAccountLinkTarget(string Scope, IReadOnlyList<string> OtherScopes, IReadOnlyDictionary<string, object?> Location, string? StoreId, string? Refusal)
{
   /// <summary>Whether an account can be connected to this mount here.</summary>
   public bool Linkable => this.Refusal is null;
}

/// <summary>A connection to be removed, with the successful operation that removes it.</summary>
/// <param name="Mount">The mount, whose connection state is read after the CMS has removed the connection.</param>
/// <param name="Target">The target the connection resolved with.</param>
/// <param name="SubjectId">The acting person.</param>
/// <param name="Link">The connection, the CMS's own now removed or already absent.</param>
/// <param name="Vault">This kit's vault, for the connection this kit recorded.</param>
/// <typeparam name="TSettings">The CMS's mount settings.</typeparam>
public sealed record MountAccountUnlink<TSettings>(MountSettingsTarget<TSettings> Mount, MountAccountLinkTarget Target, Guid SubjectId, LinkedCmsTokenRecord? Link, ILinkedCmsTokenVault Vault);
