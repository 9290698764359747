/*
 * Enforces and reports AI usage quotas per user. Limits come from the quota configurations in
 * IAiQuotaStore, picked by the user's roles with a default fallback. Usage is summed from the
 * records in AiUsageStore over all-time, current-day and current-month windows in UTC. The Add
 * methods insert a usage record, recompute the usage and push usage plus limits to the user in a
 * websocket message. The check methods compare fresh usage with the limits, treating a negative
 * limit as unset. Leaderboard queries pass through to the store, with service accounts filtered
 * out of the user ranking.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ixrovik.Modules;
using Ixrovik.Security;
using Ixrovik.Settings;

namespace Ixrovik.Ai
{
    public class QuotaService
    {
        /// <summary>
        /// Lower bound of the all-time window, so the total period passed to the store covers every
        /// record up to now.
        /// </summary>
        private static readonly DateTime AllTimeStart = new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly AiUsageStore _store;
        /// <summary>
        /// May be null; GetLimitsForUser then sees no configurations and falls through to an empty
        /// QuotaLimits.
        /// </summary>
        private readonly IAiQuotaStore _quotas;

        public QuotaService(AiUsageStore store, IAiQuotaStore quotas)
        {
            _store = store;
            _quotas = quotas;
        }

        /// <summary>
        /// Picks the first configuration, in GetAll order, whose roles the user holds. With a blank
        /// name or no role match it falls back to the configuration marked IsDefault, and with
        /// neither it returns a QuotaLimits with that type's own defaults. The chosen
        /// configuration's Id is copied so callers can tell which item supplied the limits.
        /// </summary>
        private QuotaLimits GetLimitsForUser(string userName)
        {
            var configs = _quotas?.GetAll() ?? new List<AiQuotaConfig>();
            var config = !string.IsNullOrWhiteSpace(userName)
                ? configs.FirstOrDefault(candidate =>
                    HoldsAnyRole(userName, candidate.Roles))
                : null;
            config ??= configs.FirstOrDefault(candidate => candidate.IsDefault);
            if (config == null)
            {
                return new QuotaLimits();
            }
            return new QuotaLimits
            {
                TotalCost = config.TotalCost,
                DailyCost = config.DailyCost,
                MonthlyCost = config.MonthlyCost,
                TotalImages = config.TotalImages,
                DailyImages = config.DailyImages,
                MonthlyImages = config.MonthlyImages,
                ConfigurationItemId = config.Id.Value
            };

        }
        /// <summary>
        /// Blank role names are skipped and the rest are trimmed before the membership check; an
        /// empty list yields false.
        /// </summary>
        private static bool HoldsAnyRole(string userName, IEnumerable<string> roleNames)
        {
            return roleNames
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Any(roleName => ContentSubjects.IsAccountInRole(userName, roleName.Trim()));
        }

        public QuotaLimits GetLimits(string userName) => GetLimitsForUser(userName);

        /// <summary>
        /// Bundles the given usage with limits looked up afresh and sends both to that user under
        /// the "update-quota" message name.
        /// </summary>
        public async Task SendUsage(string userName, QuotaUsage usage)
        {
            var message = new QuotaUsageAndLimits
            {
                Usage = usage,
                Limits = GetLimitsForUser(userName)
            };
            Websockets.SendMessageToUser("update-quota", message, userName);
        }

        /// <summary>
        /// A negative limit means that window is unlimited. A limit of zero or more counts as
        /// reached once usage equals it, so with DailyCost 5 and 5.00 spent today the quota is
        /// exceeded, and a limit of 0 blocks even with no usage. The first window reached decides.
        /// A blank user name compares all users' combined usage with the default limits.
        /// </summary>
        public async Task<bool> CostQuotaExceeded(string userName)
        {
            var limits = GetLimitsForUser(userName);

            // If no cost limits set, not exceeded
            if (limits.DailyCost < 0 && limits.MonthlyCost < 0 && limits.TotalCost < 0)
                return false;

            // History is skipped here since only the period totals are compared.
            var usage = await GetUsageAsync(userName, false);

            if (limits.DailyCost >= 0 && usage.DailyCost >= limits.DailyCost)
                return true;
            if (limits.MonthlyCost >= 0 && usage.MonthlyCost >= limits.MonthlyCost)
                return true;
            if (limits.TotalCost >= 0 && usage.TotalCost >= limits.TotalCost)
                return true;

            return false;
        }

        /// <summary>
        /// Lets callers stop an operation before it incurs cost; throws InvalidOperationException
        /// as soon as any cost window is reached.
        /// </summary>
        public async Task CheckCostQuotaAndThrow(string userName)
        {
            if (await CostQuotaExceeded(userName))
            {
                throw new InvalidOperationException("Cost quota exceeded.");
            }
        }

        /// <summary>
        /// Same rules as CostQuotaExceeded, applied to image counts instead of cost.
        /// </summary>
        public async Task<bool> ImagesQuotaExceeded(string userName)
        {
            var limits = GetLimitsForUser(userName);

            if (limits.DailyImages < 0 && limits.MonthlyImages < 0 && limits.TotalImages < 0)
                return false;

            var usage = await GetUsageAsync(userName, false);

            if (limits.DailyImages >= 0 && usage.DailyImages >= limits.DailyImages)
                return true;
            if (limits.MonthlyImages >= 0 && usage.MonthlyImages >= limits.MonthlyImages)
                return true;
            if (limits.TotalImages >= 0 && usage.TotalImages >= limits.TotalImages)
                return true;

            return false;
        }

        public async Task CheckImagesQuotaAndThrow(string userName)
        {
            if (await ImagesQuotaExceeded(userName))
            {
                throw new InvalidOperationException("Image quota exceeded.");
            }
        }

        /// <summary>
        /// Record agent tokens using the caller's connection and transaction.
        /// </summary>
        public Task RecordAgentTokensAsync(string userName, int tokens, SqlConnection connection, SqlTransaction transaction)
        {
            // Unlike AddTokensAsync, this writes inside the caller's transaction, records no token
            // cost and pushes no usage update. The row therefore persists only if the caller
            // commits, and RefreshUsageAsync can push the new totals afterwards.
            return _store.InsertUsageRecordAsync(new AiUsageRecord
            {
                UserId = userName,
                Tokens = tokens,
                TokenCost = 0,
                Timestamp = DateTime.UtcNow
            }, connection, transaction);
        }

        /// <summary>
        /// Recomputes usage, including history, and pushes it to the user without recording
        /// anything.
        /// </summary>
        public async Task RefreshUsageAsync(string userName)
        {
            var effectiveUser = userName;
            var usage = await GetUsageAsync(userName);
            await SendUsage(effectiveUser, usage);
        }

        /// <summary>
        /// Add tokens to usage with optional token cost.
        /// </summary>
        public async Task AddTokensAsync(string userName, int tokens, decimal tokenCost = 0)
        {
            var record = new AiUsageRecord
            {
                UserId = userName,
                Tokens = tokens,
                TokenCost = tokenCost,
                Images = 0,
                ImageCost = 0,
                Timestamp = DateTime.UtcNow
            };
            // The record is stored before usage is recomputed so the pushed totals already include
            // it.
            await _store.InsertUsageRecordAsync(record);
            var usage = await GetUsageAsync(userName);
            await SendUsage(userName, usage);
        }

        /// <summary>
        /// Add image cost to usage.
        /// </summary>
        public async Task AddImageCostAsync(string userName, decimal imageCost, int imageCount)
        {
            var record = new AiUsageRecord
            {
                UserId = userName,
                Tokens = 0,
                Images = imageCount,
                ImageCost = imageCost,
                Timestamp = DateTime.UtcNow
            };
            await _store.InsertUsageRecordAsync(record);
            var usage = await GetUsageAsync(userName);
            await SendUsage(userName, usage);
        }

        /// <summary>
        /// A blank user name aggregates across all users. Each window runs two store queries, one
        /// for token and image counts and one for cost, so a call makes six queries plus one more
        /// for history when includeHistory is true.
        /// </summary>
        public async Task<QuotaUsage> GetUsageAsync(string userName, bool includeHistory = true)
        {
            var now = DateTime.UtcNow;
            var aggregateAllUsers = string.IsNullOrWhiteSpace(userName);
            // Windows are in UTC: the day starts at midnight and the month on its first day.
            var dailyStart = now.Date;
            var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);

            var total = await GetPeriodUsageAsync(userName, aggregateAllUsers, AllTimeStart, now);
            var daily = await GetPeriodUsageAsync(userName, aggregateAllUsers, dailyStart, now);
            var monthly = await GetPeriodUsageAsync(userName, aggregateAllUsers, monthStart, now);

            var usage = new QuotaUsage
            {
                TotalTokens = total.Tokens,
                TotalImages = total.Images,
                TotalCost = total.Cost,
                DailyTokens = daily.Tokens,
                DailyImages = daily.Images,
                DailyCost = daily.Cost,
                MonthlyTokens = monthly.Tokens,
                MonthlyImages = monthly.Images,
                MonthlyCost = monthly.Cost
            };

            if (includeHistory)
            {
                // History starts on 1 January of the previous year, so a call made in year Y
                // covers all of Y-1 and Y so far.
                var historyFrom = new DateTime(now.Year - 1, 1, 1);
                var history = aggregateAllUsers
                    ? await _store.GetDailyAggregateAllUsersAsync(historyFrom, now)
                    : await _store.GetDailyAggregateAsync(userName, historyFrom, now);
                // Dates are turned into yyyy-MM-dd strings for the client.
                usage.DailyHistory = history.Select(x => new DailyUsagePoint
                {
                    Date = x.Date.ToString("yyyy-MM-dd"),
                    Tokens = x.Tokens,
                    Images = x.Images,
                    TokenCost = x.TokenCost,
                    ImageCost = x.ImageCost
                }).ToList();
            }

            return usage;
        }

        /// <summary>
        /// Returns counts and cost for one window, choosing the all-users or per-user store queries
        /// by the flag.
        /// </summary>
        private async Task<(long Tokens, long Images, decimal Cost)> GetPeriodUsageAsync(string userName, bool aggregateAllUsers, DateTime from, DateTime to)
        {
            var counts = aggregateAllUsers
                ? await _store.GetAggregateAllUsersAsync(from, to)
                : await _store.GetAggregateAsync(userName, from, to);
            var cost = aggregateAllUsers
                ? await _store.GetCostAggregateAllUsersAsync(from, to)
                : await _store.GetCostAggregateAsync(userName, from, to);
            return (counts.totalTokens, counts.totalImages, cost);
        }

        public Task<List<string>> GetUsersWithUsageAsync()
        {
            return _store.GetUsersWithUsageAsync();
        }

        public async Task<List<UserUsageAggregate>> GetUsageLeaderboardAsync(DateTime from, DateTime to, int top, IReadOnlyCollection<Guid> profileIds = null)
        {
            // Over-fetches by the number of service accounts so that removing them can still leave
            // top users. With top 10 and 3 service accounts it asks for 13 rows, drops any service
            // accounts and keeps the first 10.
            var users = await _store.GetTopUsersByCostAsync(from, to, top + ModuleRegistry.ServiceAccountCount, profileIds);
            return users.Where(x => !ModuleRegistry.IsServiceAccount(x.UserId)).Take(top).ToList();
        }

        public Task<List<ProfileUsageEntry>> GetLeaderboardProfilesAsync(DateTime from, DateTime to)
        {
            return _store.GetProfilesWithAgentUsageAsync(from, to);
        }
    }

    /// <summary>
    /// Leaderboard payload: the ranked user entries, profile descriptions, and the From–To window
    /// the ranking was queried for.
    /// </summary>
    public class UsageLeaderboardResponse
    {
        public List<UserUsageAggregate> Entries { get; set; }
        public List<UsageLeaderboardProfile> Profiles { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
    }

    public class UsageLeaderboardProfile
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string DisplayTitle { get; set; }
    }
}
