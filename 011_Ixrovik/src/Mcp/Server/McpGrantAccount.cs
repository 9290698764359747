using System;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Content;
using Ixrovik.Security;

namespace Ixrovik.Mcp.Server
{
    /// <summary>
    /// Runs the per-grant reads and calls of the MCP surface as that grant's account.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item><description><see cref="Read{T}(McpPrincipal, Func{T})"/> runs a synchronous read inline;</description></item>
    /// <item><description><see cref="ServeAsync{T}"/> runs an awaited call in its own scope through <see cref="PersonReadRoute"/>;</description></item>
    /// <item><description><see cref="Start{T}"/> applies the scope around the start of a call.</description></item>
    /// </list>
    /// </remarks>
    internal static class McpGrantAccount
    {
        internal static T Read<T>(McpPrincipal principal, Func<T> read)
        {
            if (principal == null)
            {
                throw new ArgumentNullException(nameof(principal));
            }
            return Read(principal.UserName, read);
        }

        /// <summary>
        /// The impersonation scope is disposed before returning, so the caller's identity is
        /// restored even when read throws.
        /// </summary>
        internal static T Read<T>(string userName, Func<T> read)
        {
            if (read == null)
            {
                throw new ArgumentNullException(nameof(read));
            }
            using (ContentSubjects.ImpersonateAccount(userName))
            {
                return read();
            }
        }

        internal static Task<T> ServeAsync<T>(ActingSubject grantPerson, Func<Task<T>> call)
        {
            if (call == null)
            {
                throw new ArgumentNullException(nameof(call));
            }
            return PersonReadRoute.RunInOwnScopeAsync(grantPerson, ContractAgentReads.Stores, call);
        }

        internal static async Task<T> Start<T>(McpPrincipal principal, Func<Task<T>> read)
        {
            if (principal == null)
            {
                throw new ArgumentNullException(nameof(principal));
            }
            if (read == null)
            {
                throw new ArgumentNullException(nameof(read));
            }

            // Only the synchronous start of the call runs impersonated; the scope ends before the
            // await, so continuations run as the original identity.
            Task<T> invocation;
            using (ContentSubjects.ImpersonateAccount(principal.UserName))
            {
                invocation = read();
            }
            // ConfigureAwait(true) resumes on the captured context.
            return await invocation.ConfigureAwait(true);
        }
    }
}
