using System;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Users;

namespace Ixrovik.Agents
{
    /// <summary>
    /// The owner account an orchestrator run executes for. Every check
    /// re-reads the account from the ambient user directory, and a failed
    /// read refuses the run.
    /// </summary>
    internal static class AgentOwnerAccount
    {
        internal const string Owner = "the agent's owner";
        internal const string RunAccount = "the account the run acts as";

        /// <summary>
        /// Resolves the account a run acts as. Returns the run account subject
        /// id, or the reason the account could not be resolved.
        /// </summary>
        internal static async Task<(string SubjectId, string Refusal)> RunAccountAsync(
            string runUserName,
            string ownerUserName)
        {
            // No named account acts or the named account IS the owner:
            // nothing beyond ownership applies.
            if (string.IsNullOrWhiteSpace(runUserName)
                || string.Equals(runUserName.Trim(), ownerUserName?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // A blank run name, or one equal to the owner after trimming and ignoring case,
                // yields neither an id nor a refusal, so the caller treats the run as the owner's
                // own.
                return (null, null);
            }

            var directory = AmbientUserDirectory.Current;
            if (directory ==  null)
            {
                // Without a directory the run account cannot be looked up, and this path lets the
                // run go on unresolved rather than refusing it.
                return (null, null);
            }

            var name = runUserName.Trim();
            UserDirectoryEntry account;
            try
            // Fresh read of the running account.
            {
                account = await FreshAsync(() => directory.FindByNameAsync(name, default)).ConfigureAwait(false);
            }
            catch (System.Exception)
            {
                // A read failure is not evidence the account is gone
            return (null, $"the account of {RunAccount} {name} could not be read");
            }

            // A found account without a subject id counts as unresolved; only a non-blank subject
            // id is returned.
            return string.IsNullOrWhiteSpace(account?.SubjectId)
                ? (null, $"the account the run acts as {name} could not be resolved")
                : (account.SubjectId, null);
        }

        /// <summary>
        /// Re-resolves a run's recorded account by subject id and applies the
        /// account's lifecycle and type gates: a deleted, disabled or
        /// limited-preview account is refused. Returns the resolved account
        /// on success, or the refusal.
        /// </summary>
        internal static async Task<(UserDirectoryEntry Account, string Refusal)> RecordedRunAccountAsync(string runSubjectId)
        {
            if (string.IsNullOrWhiteSpace(runSubjectId))
            {
                // No recorded running account: nothing to establish.
                return (null, null);
            }

            var directory = AmbientUserDirectory.Current;
            if (directory ==  null)
            {
                // Unlike the name-based checks, a recorded subject id with no directory is
                // refused, because the recorded account cannot be re-established.
                return (null, "the account the run acts as could not be resolved: this host has no user directory");
            }

            var subjectId = runSubjectId.Trim();
            UserDirectoryEntry account;
            try
            // Fresh read, like every owner check.
            {
                account = await FreshAsync(() => directory.FindBySubjectIdAsync(subjectId, default)).ConfigureAwait(false);
            }
            catch (System.Exception)
            {
                // A read failure is not evidence the account is gone
            return (null, "the account of the account the run acts as could not be read");
            }

            // An account with no username is treated the same as one that is missing.
            if (account == null || string.IsNullOrWhiteSpace(account.UserName))
            {
                return (null, "the account the run acts as no longer has an account");
            }

            // The disabled check runs before the limited-preview check, so an account that is both
            // is reported as disabled.
            if (account.IsDisabled)
            {
                return (null, $"the account the run acts as {account.UserName} is disabled");
            }

            if (account.IsLimitedPreviewUser)
            {
                return (null, $"the account the run acts as {account.UserName} is a limited-preview reviewer");
            }

            return (account, null);
        }

        /// <summary>
        /// Re-checks an account a RUN is acting as: the owner and a delegated
        /// actor alike. A read failure CANNOT confirm the account, so the run
        /// refuses. Returns the refusal (null when the run may proceed)
        /// and whether the check failed with an unreadable account.
        /// </summary>
        internal static async Task<(string Refusal, bool Unreadable)> RefusalAsync(
            string userName,
            string ownerSubjectId = null,
            string role = Owner)
        {
            // A blank name means there is no account to check, so the run may proceed and the
            // result is not marked unreadable.
            if (string.IsNullOrWhiteSpace(userName))
            {
                return (null, false);
            }

            var directory = AmbientUserDirectory.Current;
            if (directory ==  null)
            {
                // No directory is not a refusal here: the run proceeds unchecked and is not
                // flagged unreadable.
                return (null, false);
            }

            var name = userName.Trim();
            UserDirectoryEntry account;
            try
            // A fresh read: the run-start gate must see a disable or a deletion
            // made since the account was last read.
            {
                account = await FreshAsync(() => directory.FindByNameAsync(name, default)).ConfigureAwait(false);
            }
            catch (System.Exception)
            {
                // A read failure is not evidence the account is gone
            return ($"the account of {role} {name} could not be read", true);
            }

            // When a subject id was recorded, a different account now holding the same name is
            // refused as no longer having an account. This catches a name deleted and re-created.
            if (account == null || !SameAccount(ownerSubjectId, account.SubjectId))
            {
                return ($"{role} {name} no longer has an account", false);
            }

            if (account.IsDisabled)
            {
                return ($"{role} {name} is disabled", false);
            }

            if (account.IsLimitedPreviewUser)
            {
                return ($"{role} {name} is a limited-preview reviewer", false);
            }

            return (null, false);
        }

        /// <summary>
        /// The display name of the account, or its username when the account
        /// carries none or cannot be read.
        /// </summary>
        internal static async Task<string> DisplayNameAsync(string userName)
        {
            var directory = AmbientUserDirectory.Current;
            if (directory ==  null || string.IsNullOrWhiteSpace(userName))
            {
                return userName;
            }

            var name = userName.Trim();
            // A FRESH read: the display name must be the account's current one.
            try
            {
                var account = await FreshAsync(() => directory.FindByNameAsync(name, default)).ConfigureAwait(false);
                return string.IsNullOrWhiteSpace(account?.DisplayName) ? name : account.DisplayName;
            }
            catch (System.Exception)
            {
            // A display name is not a gate, so any read failure, including a cancellation, falls
            // back to the trimmed username and never throws.
            return name;    // display-only; a lookup failure falls back to the username
            }
        }

        /// <summary>
        /// Runs a lookup on the thread pool with the execution context flow
        /// suppressed, so the lookup does not run inside the caller's ambient
        /// scope.
        /// </summary>
        private static Task<T> FreshAsync<T>(Func<Task<T>> lookup)
        {
            // When the caller has already suppressed flow, calling SuppressFlow again would throw,
            // so the lookup is started directly.
            if (ExecutionContext.IsFlowSuppressed())
            {
                return Task.Run(lookup);
            }

            // The lookup starts inside the suppressed scope, so the ambient values the caller
            // holds do not flow into it. Disposing restores flow for the caller once Task.Run has
            // captured the empty context.
            using (ExecutionContext.SuppressFlow())
            {
                return Task.Run(lookup);
            }
        }

        private static bool SameAccount(string recorded, string found)
        {
            // With no recorded id there is nothing to compare, so any account found by name is
            // accepted.
            if (string.IsNullOrWhiteSpace(recorded))
            {
                return true;
            }

            // When both values parse as GUIDs they are compared as GUIDs, so different casing or
            // braces still match. Otherwise a trimmed, case-insensitive string compare is used.
            return Guid.TryParse(recorded, out var recordedId) && Guid.TryParse(found, out var foundId)
                ? recordedId == foundId
                : string.Equals(recorded.Trim(), found?.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
