using System;
using Ixrovik.Operations;
using Ixrovik.Security;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Re-establishes the acting user on worker threads that execute tool calls.
    /// </summary>
    public static class ToolExecutionUserScope
    {
        /// <summary>
        /// The acting identity as it crosses a thread boundary.
        /// </summary>
        internal readonly struct CapturedUser
        {
            /// <summary>
            /// Only the account name is carried, so the captured value can be copied to another
            /// thread.
            /// </summary>
            internal CapturedUser(string accountName)
            {
                AccountName = accountName;
            }

            internal string AccountName { get; }
        }

        /// <summary>
        /// Captures a copyable identity from a caller-thread execution context.
        /// </summary>
        internal static CapturedUser Capture(AgentFunctionCallContext context, User executionUser = null)
        {
            // Capture runs on the calling thread, where the context and execution user are still
            // available.
            var resolved = AgentToolExecutionIdentity.Resolve(context, executionUser);
            return new CapturedUser(resolved?.AccountName);
        }

        /// <summary>
        /// Installs the captured user as the worker thread's subject for the given scope.
        /// </summary>
        public static IDisposable Enter(AgentFunctionCallContext context)
        {
            return Enter(Capture(context));
        }

        /// <summary>
        /// Installs a captured identity as the worker thread's subject for the given scope.
        /// </summary>
        internal static IDisposable Enter(CapturedUser capturedUser)
        {
            var accountName = capturedUser.AccountName;
            // A blank account name throws instead of running the tool with no subject, so a call
            // never proceeds without an acting user.
            if (string.IsNullOrWhiteSpace(accountName))
            {
                throw new System.UnauthorizedAccessException("No execution user is available for this tool call.");
            }

            // The caller must dispose the returned scope to end the impersonation.
            return ContentSubjects.ImpersonateAccount(accountName);
        }
    }
}
