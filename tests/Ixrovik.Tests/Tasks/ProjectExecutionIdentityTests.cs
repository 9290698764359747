/*
 * Tests ExecutionIdentityResolver, which picks the user a project runs as. The configured
 * execution user applies only when the caller is that user or an administrator; otherwise the
 * caller's own identity is used. Only administrators may request another user.
 */
using Ixrovik.Agents;
using Xunit;

namespace Ixrovik.Tests.Tasks;

public class ProjectExecutionIdentityTests
{
    [Fact]
    public void AProjectRunsAsItsExecutionUserOnlyForThatUserOrAnAdministrator()
    {
        var forMember = ExecutionIdentityResolver.ResolveRuntimeProjectExecutionIdentity("svc-bot", "Bot", "anna", "Anna", false);
        var forAdmin = ExecutionIdentityResolver.ResolveRuntimeProjectExecutionIdentity("svc-bot", "Bot", "admin", "Admin", true);
        // The configured id is trimmed but keeps its casing, it matches the caller without regard
        // to case, and with no display name the id doubles as one.
        var forItself = ExecutionIdentityResolver.ResolveRuntimeProjectExecutionIdentity(" SVC-bot ", null, "svc-bot", "Bot", false);

        Assert.Equal(("anna", "Anna"), (forMember.UserId, forMember.UserDisplayName));
        Assert.Equal(("svc-bot", "Bot"), (forAdmin.UserId, forAdmin.UserDisplayName));
        Assert.Equal(("SVC-bot", "SVC-bot"), (forItself.UserId, forItself.UserDisplayName));
    }

    [Fact]
    public void OnlyAnAdministratorMayRequestAnotherUserAsExecutionUser()
    {
        Assert.Throws<UnauthorizedAccessException>(() =>
            ExecutionIdentityResolver.ResolveRequestedProjectExecutionIdentity("svc-bot", null, "anna", "Anna", false));

        Assert.Equal("svc-bot", ExecutionIdentityResolver.ResolveRequestedProjectExecutionIdentity("svc-bot", null, "admin", null, true).UserId);
        // A blank requested id falls back to the caller. IsUnchangedExecutionUser trims, ignores
        // case and treats empty and null alike.
        Assert.Equal("anna", ExecutionIdentityResolver.ResolveRequestedProjectExecutionIdentity("  ", null, "anna", "Anna", false).UserId);
        Assert.True(ExecutionIdentityResolver.IsUnchangedExecutionUser(" Anna", "anna"));
        Assert.True(ExecutionIdentityResolver.IsUnchangedExecutionUser("", null));
    }
}
