/*
 * Enforces per-user AI usage quotas: limits come from quota items in the Sitecore master database
 * and usage from AiUsageStore aggregates. Limits are read afresh on every call, with no caching in
 * this class. The Add methods insert a usage record, recompute the user's usage and push it with
 * the current limits to the user over Websockets. The Check methods compare usage with limits and
 * throw when a limit is reached.
 */
using Ixrovik.Data;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Security.Accounts;
using Sitecore.SecurityModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Ai
{
    public class QuotaService
    {
        private readonly AiUsageStore _store;
        private readonly IxrovikSettings _ixrovikSettings;

        public QuotaService(AiUsageStore store, IxrovikSettings ixrovikSettings)
        {
            _store = store;
            _ixrovikSettings = ixrovikSettings;
        }

        /// <summary>
        /// Reads quota items under every Ixrovik settings item in master. The first item whose
        /// Roles field names a role the user holds wins. Items are checked in settings order, then
        /// child order. Otherwise the item named Default is used. If neither exists, every limit is
        /// unlimited.
        /// </summary>
        private QuotaLimits GetLimitsForUser(string userName)
        {
            // Security checks are disabled for the whole lookup, so quota items are read whatever
            // the current context user may access.
            using (new SecurityDisabler())
            {
                var master = Sitecore.Data.Database.GetDatabase("master");
                var rootItem = master.GetRootItem();
                var quotaItems = _ixrovikSettings.GetIxrovikSettingsItems(rootItem)
                    .SelectMany(GetQuotaItems)
                    .ToList();

                // If no user of that name is found, role matching is skipped and only the Default
                // item can apply.
                var user = Sitecore.Security.Accounts.User.FromName(userName, false);
                Item item = null;
                if (user != null)
                {
                    // The Roles field holds one role name per line.
                    item = quotaItems.FirstOrDefault(x => IsInRole(user, x["Roles"].Split('\n').ToList()));
                }
                item ??= quotaItems.FirstOrDefault(x =>
                    x.Name.Equals("Default", StringComparison.InvariantCultureIgnoreCase));

                if (item == null)
                    return new QuotaLimits();

                // A blank or non-numeric field becomes -1, so that limit is unlimited.
                return new QuotaLimits
                {
                    TotalImages = ParseLong(item, "Total images"),
                    TotalTokens = ParseLong(item, "Total tokens"),
                    DailyImages = ParseLong(item, "Images per day"),
                    DailyTokens = ParseLong(item, "Tokens per day"),
                    ConfigurationItemId = item.ID
                };
            }
        }

        /// <summary>
        /// "500" gives 500, while "" and "abc" give -1. Any negative result counts as unlimited,
        /// because the checks only apply limits of zero or more.
        /// </summary>
        static long ParseLong(Item item, string fieldName)
        {
            if (string.IsNullOrEmpty(item[fieldName]))
                return -1;

            if (long.TryParse(item[fieldName], out var result))
                return result;
            return -1;
        }

        private static bool IsInRole(Sitecore.Security.Accounts.User user, List<string> roleNames)
        {
            // Blank lines are skipped, and names that are not existing roles are skipped before
            // user.IsInRole is asked. The first role the user holds returns true.
            foreach (var roleName in roleNames.Where(x => !string.IsNullOrEmpty(x)))
            {
                if (!Sitecore.Security.Accounts.Role.Exists(roleName))
                    continue;

                if (user.IsInRole(roleName))
                {
                    return true;
                }
            }
            return false;
        }

        private static IEnumerable<Item> GetQuotaItems(Item editorSettings)
        {
            // Each settings item contributes the children of its child named Ai Quotas. A settings
            // item without that folder contributes nothing.
            var quotaItems = editorSettings.Children["Ai Quotas"];
            return quotaItems != null ? quotaItems.Children : Enumerable.Empty<Item>();
        }



        /// <summary>
        /// Each call re-reads the quota items.
        /// </summary>
        public QuotaLimits GetLimits(string userName)
        {
            return GetLimitsForUser(userName);
        }

        /// <summary>
        /// The method contains no await, so the message is sent before the returned task completes.
        /// </summary>
        public async Task SendUsage(string userName, QuotaUsage usage)
        {
            var payload = new QuotaUsageAndLimits
            {
                Usage = usage,
                Limits = GetLimitsForUser(userName)
            };

            Websockets.SendMessageToUser("update-quota", payload, userName);
        }

        /// <summary>
        /// Returns true when the user has exceeded any token limit.
        /// </summary>
        public async Task<bool> TokenQuotaExceeded(string userName)
        {
            var limits = GetLimitsForUser(userName);
            var usage = await GetUsageAsync(userName);

            // Reaching a limit counts as exceeded: a daily limit of 1000 with 1000 tokens used
            // today returns true, and a limit of 0 blocks all use. Negative limits skip the check.
            if (limits.DailyTokens >= 0 && usage.DailyTokens >= limits.DailyTokens) return true;
            if (limits.TotalTokens >= 0 && usage.TotalTokens >= limits.TotalTokens) return true;

            return false;
        }

        public async Task CheckTokensQuotaAndThrow(string userName)
        {
            var quotaExceeded = await TokenQuotaExceeded(userName);
            if (quotaExceeded) throw new InvalidOperationException("Tokens quota exceeded.");
        }

        public async Task<bool> ImagesQuotaExceeded(string userName)
        {
            var limits = GetLimitsForUser(userName);
            var usage = await GetUsageAsync(userName);

            // The rules match the token check: exceeding either the daily or the total image limit
            // is enough, reaching a limit counts, and a negative limit means unlimited.
            if (limits.DailyImages >= 0 && usage.DailyImages >= limits.DailyImages) return true;
            if (limits.TotalImages >= 0 && usage.TotalImages >= limits.TotalImages) return true;

            return false;
        }

        public async Task CheckImagesQuotaAndThrow(string userName)
        {
            var quotaExceeded = await ImagesQuotaExceeded(userName);
            if (quotaExceeded) throw new InvalidOperationException("Image quota exceeded.");
        }

        public async Task AddTokensAsync(string userName, int tokens, decimal tokenCost = 0)
        {
            var rec = new AiUsageRecord
            {
                UserId = userName,
                Tokens = tokens,
                TokenCost = tokenCost,
                Images = 0,
                ImageCost = 0,
                Timestamp = DateTime.UtcNow
            };

            // The record is inserted before usage is recomputed, so the pushed totals already
            // include these tokens.
            await _store.InsertUsageRecordAsync(rec);
            var usage = await GetUsageAsync(userName);
            await SendUsage(userName, usage);
        }

        public async Task AddImageCostAsync(string userName, decimal imageCost, int imageCount)
        {
            var rec = new AiUsageRecord
            {
                UserId = userName,
                Tokens = 0,
                Images = imageCount,
                ImageCost = imageCost,
                Timestamp = DateTime.UtcNow
            };
            // Images are recorded without tokens. As with tokens, the usage pushed afterwards
            // includes this record.
            await _store.InsertUsageRecordAsync(rec);
            var usage = await GetUsageAsync(userName);
            await SendUsage(userName, usage);
        }

        public async Task<QuotaUsage> GetUsageAsync(string userName)
        {
            // All query windows end at this one UTC instant.
            var now = DateTime.UtcNow;
            // Allow empty userName to mean “aggregate all users”
            var aggregateAllUsers = string.IsNullOrWhiteSpace(userName);

            var total = aggregateAllUsers
                ? await _store.GetAggregateAllUsersAsync(DateTime.MinValue, now)
                : await _store.GetAggregateAsync(userName, DateTime.MinValue, now);

            // Since now is UTC, "daily" means since midnight UTC, not since the start of the
            // user's local day.
            var dailyStart = now.Date;
            var daily = aggregateAllUsers
                ? await _store.GetAggregateAllUsersAsync(dailyStart, now)
                : await _store.GetAggregateAsync(userName, dailyStart, now);

            // History starts on the first day of the previous calendar year, so it spans between
            // one and two years.
            var historyStart = new DateTime(now.Year - 1, 1, 1);
            var dailyHistory = aggregateAllUsers
                ? await _store.GetDailyAggregateAllUsersAsync(historyStart, now)
                : await _store.GetDailyAggregateAsync(userName, historyStart, now);

            // Cost aggregates
            decimal totalCost = aggregateAllUsers
                ? await _store.GetCostAggregateAllUsersAsync(DateTime.MinValue, now)
                : await _store.GetCostAggregateAsync(userName, DateTime.MinValue, now);

            decimal dailyCost = aggregateAllUsers
                ? await _store.GetCostAggregateAllUsersAsync(dailyStart, now)
                : await _store.GetCostAggregateAsync(userName, dailyStart, now);

            return new QuotaUsage
            {
                TotalImages = total.Images,
                TotalTokens = total.Tokens,
                DailyTokens = daily.Tokens,
                DailyImages = daily.Images,
                TotalCost = totalCost,
                DailyCost = dailyCost,
                DailyHistory = dailyHistory
                    .Select(x => new DailyUsagePoint
                    {
                        Date = x.Date.ToString("yyyy-MM-dd"),
                        Tokens = x.Tokens,
                        Images = x.Images,
                        TokenCost = x.TokenCost,
                        ImageCost = x.ImageCost
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// This passes straight through to the store.
        /// </summary>
        public Task<List<string>> GetUsersWithUsageAsync() => _store.GetUsersWithUsageAsync();
    }
}
