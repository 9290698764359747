/*
 * Decides whether an edit session may use an agent, and caches that decision briefly.
 * EvaluateAsync first captures the normalized session identity and the global and per-agent
 * generation counters. It then either reuses a cached entry whose key, expiry and generations
 * still match, or loads the agent's access snapshot, resolves the principal through a second
 * cache, and asks the visibility service for an access level. InvalidateAgent and InvalidateAll
 * bump the counters, which makes cached entries and already issued verdicts stale, and IsCurrent
 * rechecks a verdict against the live session and counters. Both caches expire after ten seconds
 * and are swept on every 128th lookup.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Security;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Authorization snapshot for one editor session and one agent. Access is resolved once per edit;
    /// isolated validation calls can use <see cref="AgentVisibilityGate.IsCurrent"/> to make sure the
    /// session has not been revoked since that decision was made.
    /// </summary>
    public sealed class AgentVisibilityVerdict
    {
        /// <summary>
        /// Built by CreateVerdict as "agent guid|USER|ACCOUNT|1 or 0" from the normalized identity.
        /// Generations are not part of the key; they are compared separately on each cache hit.
        /// </summary>
        internal string CacheKey { get; set; }
        /// <summary>
        /// Holds the trimmed, upper-cased names from CaptureIdentity, which IsCurrent compares
        /// ordinally against the session's current values.
        /// </summary>
        internal string UserName { get; set; }
        internal string AccountName { get; set; }
        internal bool IsLimitedPreviewUser { get; set; }
        /// <summary>
        /// Both counters are snapshots taken before any awaited lookup, so an invalidation that
        /// happens during evaluation leaves the verdict behind the live counters.
        /// </summary>
        internal long GlobalGeneration { get; set; }
        internal long AgentGeneration { get; set; }
        internal Guid AgentId { get; set; }
        /// <summary>
        /// Stays at the default minimum value on the early denial paths (invalid session, missing
        /// snapshot, exception), so IsCurrent returns false for those verdicts.
        /// </summary>
        internal DateTime ExpiresUtc { get; set; }
        public AgentAccessLevel AccessLevel { get; internal set; }
        public string DenialReason { get; internal set; }
        /// <summary>
        /// Depends on the enum ordering, so any level at or above View counts as allowed.
        /// </summary>
        public bool Allowed => AccessLevel >= AgentAccessLevel.View;
    }

    /// <summary>
    /// Resolves whether the current editor session may use a specific agent with a single
    /// per-agent query.
    /// </summary>
    public sealed class AgentVisibilityGate : IAgentVisibilityGate
    {
        /// <summary>
        /// Shared lifetime for access cache entries, principal cache entries and verdict expiry.
        /// </summary>
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(10);

        /// <summary>
        /// A cached decision together with the generations captured when it was evaluated. A hit is
        /// discarded once either counter has moved.
        /// </summary>
        private sealed class AccessCacheEntry
        {
            public AgentAccessLevel AccessLevel { get; set; }
            public string DenialReason { get; set; }
            public long GlobalGeneration { get; set; }
            public long AgentGeneration { get; set; }
            public DateTime ExpiresUtc { get; set; }
        }

        /// <summary>
        /// The result of one account lookup. When Exists is false, the roles are empty and the
        /// administrator flag is false.
        /// </summary>
        private sealed class PrincipalCacheEntry
        {
            public bool Exists { get; set; }
            public bool IsAdministrator { get; set; }
            public System.Collections.Generic.IReadOnlyList<string> RoleNames { get; set; }
            public DateTime ExpiresUtc { get; set; }
        }

        /// <summary>
        /// A reference type, so Interlocked can increment the field in place on the instance held
        /// by the dictionary. A struct value stored in a dictionary cannot be passed by ref.
        /// </summary>
        private sealed class GenerationCounter { public long Value; }

        /// <summary>
        /// Both factories are called on every uncached evaluation. A null repository is treated
        /// like a missing snapshot, and a null visibility service throws and ends in a denial.
        /// </summary>
        private readonly Func<Ixrovik.Agents.IAgentRepository>    _agentRepositoryFactory;
        private readonly Func<IAgentVisibilityService>      _visibilityServiceFactory;
        private readonly Ixrovik.ITraceLog                 _traceLog;
        /// <summary>
        /// Uses ordinal comparison because the key parts are already upper-cased.
        /// </summary>
        private readonly ConcurrentDictionary<string, AccessCacheEntry> _accessCache
            = new(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, PrincipalCacheEntry> _principalCache
            = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Entries are created only by InvalidateAgent, and an agent without an entry reads as
        /// generation 0.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, GenerationCounter> _agentGenerations = new();
        private long _globalGeneration;
        /// <summary>
        /// Lookup counts that drive the periodic sweeps of the two caches.
        /// </summary>
        private long _accessLookups;
        private long _principalLookups;

        public AgentVisibilityGate(
            Func<Ixrovik.Agents.IAgentRepository> agentRepositoryFactory,
            Func<IAgentVisibilityService>   visibilityServiceFactory,
            Ixrovik.ITraceLog              traceLog
        )
        {
            _agentRepositoryFactory     = agentRepositoryFactory ??
                throw new ArgumentNullException(nameof(agentRepositoryFactory));
            _visibilityServiceFactory   = visibilityServiceFactory ??
                throw new ArgumentNullException(nameof(visibilityServiceFactory));
            _traceLog                   = traceLog ??
                throw new ArgumentNullException(nameof(traceLog));
        }

        /// <summary>
        /// Resolves the highest effective visibility permission for this session and agent.
        /// The principal is looked up by account name (falling back to the user name); policies are
        /// evaluated for the display user name with the principal's roles.
        /// </summary>
        public async Task<AgentVisibilityVerdict> EvaluateAsync(
            EditSession     session,
            Guid            agentId,
            string          stage,
            bool            bypassCache = false
        )
        {
            // The verdict starts at None, so every early return denies access. Identity and
            // generations are captured before any await, so concurrent invalidations can be
            // detected.
            var identity = CaptureIdentity(session);
            var generation = CaptureGeneration(agentId);
            var verdict = CreateVerdict(identity, agentId, generation, AgentAccessLevel.None);

            // Null users, revoked sessions, an empty agent id or a blank user name are denied
            // without caching.
            if (session?.User == null || session.IsRevoked || agentId == Guid.Empty ||
                string.IsNullOrWhiteSpace(session.User.Name))
            {
                verdict.DenialReason = "Invalid or revoked editor session";
                return verdict;
            }

            // The same session deliberately repeats this check many times. The immutable identity,
            // target and generations form the key; any invalidation makes the cached decisions stale.
            var now = DateTime.UtcNow;
            SweepAccessCacheIfNeeded(now);
            // With bypassCache set, the cached value is ignored for reading, but a fresh result is
            // still written back below.
            if (!bypassCache && _accessCache.TryGetValue(verdict.CacheKey, out var cached) &&
                cached.ExpiresUtc > now && cached.GlobalGeneration == generation.Global &&
                cached.AgentGeneration == generation.Agent)
            {
                verdict.AccessLevel = cached.AccessLevel;
                verdict.DenialReason = cached.DenialReason;
                // Copies the original expiry, so a cache hit does not extend the ten-second window
                // for IsCurrent.
                verdict.ExpiresUtc = cached.ExpiresUtc;
                return verdict;
            }

            try
            {
                var agentRepository = _agentRepositoryFactory();
                var snapshot = agentRepository == null
                    ? null
                    : await agentRepository.GetAgentAccessSnapshotAsync(agentId).ConfigureAwait(false);
                var accessLevel = AgentAccessLevel.None;
                if (snapshot != null)
                {
                    // Prefers the account name and falls back to the user name when the account
                    // name is blank.
                    var principalName = string.IsNullOrWhiteSpace(session.AccountName)
                        ? session.User.Name
                        : session.AccountName;
                    var principal = GetPrincipal(principalName);

                    // A partial Agent carrying only the snapshot's ownership, visibility and
                    // project fields, which is all the visibility service receives about the
                    // agent.
                    var agentSnapshot = new Models.Agent
                    {
                        Id                  = snapshot.Id,
                        UserId              = snapshot.UserId,
                        OwnerSubjectId      = snapshot.OwnerSubjectId,
                        VisibilityModeValue = snapshot.VisibilityMode,
                        ProjectId           = snapshot.ProjectId
                    };
                    var visibilityService       = _visibilityServiceFactory()
                        ?? throw new InvalidOperationException("Agent visibility service is unavailable");
                    // The policy is evaluated for session.User.Name, not the principal name. Roles
                    // and administrator status are passed only when the principal exists.
                    accessLevel = await visibilityService.GetAccessLevelAsync(
                        agentSnapshot,
                        session.User.Name,
                        principal.Exists ? principal.RoleNames : Array.Empty<string>(),
                        principal.Exists && principal.IsAdministrator,
                        subjectId: session.User.SubjectId).ConfigureAwait(false);

                    // The reason is stored in the cache entry as well, so cached denials report
                    // the same text.
                    if (accessLevel < AgentAccessLevel.View)
                        verdict.DenialReason =
                            "Access resolved to " + accessLevel +
                            "; sessionUser=" + session.User.Name +
                            "; agentOwner=" + (snapshot.UserId ?? "<none>") +
                            "; principalExists=" + principal.Exists;
                }
                else
                {
                    // A missing snapshot is not cached, so the next call queries the repository
                    // again.
                    verdict.DenialReason =
                        "Agent access snapshot not found; repository=" +
                        (agentRepository?.GetType().FullName ?? "<unavailable>");
                    return verdict;
                }

                verdict.AccessLevel = accessLevel;
                verdict.ExpiresUtc = now.Add(CacheTtl);
                // Caches only when no invalidation happened during the awaits. For example, if
                // generations (0,0) were captured and InvalidateAgent raised the agent counter to
                // 1, nothing is stored, and the returned verdict still carries 0, so IsCurrent
                // rejects it.
                if (IsGenerationCurrent(agentId, generation))
                {
                    _accessCache[verdict.CacheKey] = new AccessCacheEntry
                    {
                        AccessLevel = accessLevel,
                        DenialReason = verdict.DenialReason,
                        GlobalGeneration = generation.Global,
                        AgentGeneration = generation.Agent,
                        ExpiresUtc = now.Add(CacheTtl)
                    };
                }

                // The denial is logged only when tracing is enabled for this type.
                if (!verdict.Allowed)
                    _traceLog.IfTracing<AgentVisibilityGate>(log =>
                        log.Debug($"[AgentVisibilityGate] Agent visibility denied {stage ?? "realtime"}: session={session.SessionId}, user={session.User.Name}, agent={agentId:D}"));
                return verdict;
            }
            catch (Exception ex)
            {
                // Any exception yields a denied, uncached verdict whose reason names the exception
                // type and message.
                _traceLog.Error<AgentVisibilityGate>(
                    $"Agent visibility check failed; denied {stage ?? "realtime"} for session {session.SessionId}, agent {agentId:D}: {ex.Message}",
                    ex);
                verdict.DenialReason = "Visibility evaluation failed: " + ex.GetType().Name + ": " + ex.Message;
                return verdict;
            }
        }

        /// <summary>
        /// Fast recheck for service-created side effects. A change of the local identity evidence or an
        /// explicit generation invalidation makes old approval unusable.
        /// </summary>
        public bool IsCurrent(EditSession session, AgentVisibilityVerdict verdict)
        {
            // A verdict can only become unusable here, never usable again, because every check
            // compares against state fixed at evaluation time.
            if (session?.User == null || session.IsRevoked || verdict == null)
                return false;
            var current = CaptureIdentity(session);
            // Identity values are normalized again before the ordinal comparison, so case or
            // whitespace changes in the session names do not invalidate a verdict.
            return string.Equals(current.UserName, verdict.UserName, StringComparison.Ordinal) &&
                   string.Equals(current.AccountName, verdict.AccountName, StringComparison.Ordinal) &&
                   current.IsLimitedPreview == verdict.IsLimitedPreviewUser &&
                   verdict.ExpiresUtc > DateTime.UtcNow &&
                   Volatile.Read(ref _globalGeneration) == verdict.GlobalGeneration &&
                   GetAgentGeneration(verdict.AgentId) == verdict.AgentGeneration;
        }

        public void InvalidateAgent(Guid agentId)
        {
            // Empty ids are ignored, which matches EvaluateAsync denying them outright.
            if (agentId == Guid.Empty)
                return;

            // A new counter starts at 0 and is raised to 1. Earlier verdicts read 0 from the
            // missing entry, so they become stale.
            var generation = _agentGenerations.GetOrAdd(agentId, _ => new GenerationCounter());
            Interlocked.Increment(ref generation.Value);
        }

        public void InvalidateAll()
        {
            // Every cache entry and verdict records the global generation, so one increment makes
            // all of them stale at once.
            Interlocked.Increment(ref _globalGeneration);
        }

        private PrincipalCacheEntry GetPrincipal(string userName)
        {
            // The cache key is normalized, but the account lookup below receives the raw name.
            var key = NormalizeIdentity(userName);
            var now = DateTime.UtcNow;
            SweepPrincipalCacheIfNeeded(now);
            if (_principalCache.TryGetValue(key, out var cached) && cached.ExpiresUtc > now)
                return cached;

            // A null result marks the principal as nonexistent, and it is cached like a found one.
            var subject = ContentSubjects.DescribeAccount(userName);
            var value = new PrincipalCacheEntry
            {
                Exists = subject != null,
                IsAdministrator = subject?.IsAdministrator == true,
                RoleNames = subject?.RoleNames.ToList() ?? new System.Collections.Generic.List<string>(),
                ExpiresUtc = now.Add(CacheTtl)
            };
            // Concurrent misses for the same name may each look up the account; the last write
            // wins.
            _principalCache[key] = value;
            return value;
        }

        private (long Global, long Agent) CaptureGeneration(Guid agentId)
            => (Volatile.Read(ref _globalGeneration), GetAgentGeneration(agentId));

        private bool IsGenerationCurrent(Guid agentId, (long Global, long Agent) generation)
            => Volatile.Read(ref _globalGeneration) == generation.Global &&
               GetAgentGeneration(agentId) == generation.Agent;

        private long GetAgentGeneration(Guid agentId)
        {
            return _agentGenerations.TryGetValue(agentId, out var generation)
                ? Volatile.Read(ref generation.Value) : 0;
        }

        private void SweepAccessCacheIfNeeded(DateTime now)
        {
            // The sweep runs only when the count is a multiple of 128, for example on the 128th
            // and 256th lookups, because the low seven bits are then zero.
            if ((Interlocked.Increment(ref _accessLookups) & 127) != 0)
                return;

            // ConcurrentDictionary allows removal while it is being enumerated, so expired entries
            // are removed in the same pass.
            foreach (var entry in _accessCache)
                if (entry.Value.ExpiresUtc <= now)
                    _accessCache.TryRemove(entry.Key, out _);
        }

        private void SweepPrincipalCacheIfNeeded(DateTime now)
        {
            if ((Interlocked.Increment(ref _principalLookups) & 127) != 0)
                return;

            // Same expiry sweep as the access cache, applied to principal entries.
            foreach (var entry in _principalCache)
                if (entry.Value.ExpiresUtc <= now)
                    _principalCache.TryRemove(entry.Key, out _);
        }

        private static AgentVisibilityVerdict CreateVerdict(
            (string UserName, string AccountName, bool IsLimitedPreview) identity,
            Guid agentId,
            (long Global, long Agent) generation,
            AgentAccessLevel accessLevel)
        {
            var verdict = new AgentVisibilityVerdict
            {
                AgentId = agentId,
                UserName = identity.UserName,
                AccountName = identity.AccountName,
                IsLimitedPreviewUser = identity.IsLimitedPreview,
                GlobalGeneration = generation.Global,
                AgentGeneration = generation.Agent,
                AccessLevel = accessLevel
            };
            // For a limited-preview session, the key ends in "|1". Blank names contribute empty
            // segments, as in "guid|USER||0".
            verdict.CacheKey = agentId.ToString("D") + "|" + identity.UserName + "|" + identity.AccountName + "|" +
                (identity.IsLimitedPreview ? "1" : "0");
            return verdict;
        }

        /// <summary>
        /// Null-safe: a missing session, user or name yields an empty string, and the
        /// limited-preview flag yields false.
        /// </summary>
        private static (string UserName, string AccountName, bool IsLimitedPreview) CaptureIdentity(
            EditSession session)
            => (NormalizeIdentity(session?.User?.Name), NormalizeIdentity(session?.AccountName),
                session?.User?.IsLimitedPreviewUser == true);

        /// <summary>
        /// Trims and upper-cases with the invariant culture, so " user " becomes "USER" and blank
        /// input becomes empty.
        /// </summary>
        private static string NormalizeIdentity(string value)
            => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
    }
}
