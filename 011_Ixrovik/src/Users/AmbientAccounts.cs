using System;
using System.Threading;

#nullable disable
namespace Ixrovik.Users;

/// <summary>
/// Resolves the account processing the current operation for editing provenance.
/// </summary>
public static class AmbientAccounts
{
    /// <summary>The profile key carrying a federated account's durable identifier.</summary>
    public const string SubjectIdProfileKey = "Ixrovik.SubjectId";

    /// <summary>
    /// Read and written with Volatile, so a source installed at startup is seen by other threads
    /// without a lock.
    /// </summary>
    private static Func<AmbientUser> _hostSource;

    /// <summary>
    /// Installs the host's ambient-user source; the web host calls this at startup.
    /// </summary>
    public static void InstallHostSource(Func<AmbientUser> source)
    {
        // Null is rejected; ResetHostSource is the way to remove a source.
        Volatile.Write(ref _hostSource, source ?? throw new ArgumentNullException(nameof(source)));
    }

    /// <summary>
    /// Drops the host's ambient-user source.
    /// </summary>
    internal static void ResetHostSource()
    {
        Volatile.Write<Func<AmbientUser>>(ref _hostSource, null);
    }

    /// <summary>
    /// The ambient account — from the host's source when one is installed, otherwise the
    /// effective ambient user context.
    /// </summary>
    internal static AmbientUser Current
    {
        get
        {
            // Read once into a local, so a concurrent reset cannot cause a null call between the
            // check and the invoke.
            Func<AmbientUser> source = Volatile.Read(ref _hostSource);
            return source != null ? source() : AmbientUserContext.Effective;
        }
    }

    /// <summary>The account processing this operation, or null.</summary>
    internal static AmbientAccount DescribeAmbient()
    {
        return Describe(Current);
    }

    /// <summary>
    /// The named account as version provenance, or null when none was supplied.
    /// </summary>
    internal static AmbientAccount Describe(AmbientUser user)
    {
        // Null Email and DisplayName become empty strings, so provenance never carries null for
        // them.
        return user == null ? null : new AmbientAccount(
            user.UserName,
            user.Email ?? string.Empty,
            user.DisplayName ?? string.Empty,
            user.IsAdministrator,
            user.SubjectId);
    }
}
