using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Settings;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Shared parts of the image tools: the quality, size and moderation parameters a tool
    /// configuration offers, and the per-user media folder generated images go to.
    /// </summary>
    public abstract class BaseImageGenerationFunction : BaseAgentFunction
    {
        private static readonly char[] OptionSeparators = { ',', ';', '\n', '\r' };

        protected BaseImageGenerationFunction(ITraceLog traceLog)
            : base(traceLog)
        {
        }

        /// <summary>
        /// Adds the optional quality, size and moderation parameters. Where the tool configuration
        /// lists available values, the parameter is restricted to them.
        /// </summary>
        protected void AddImageGenerationParameters(Dictionary<string, GptFunctionParameter> properties, AgentToolConfig toolItem)
        {
            properties["quality"] = new GptFunctionParameter
            {
                type = "string",
                description = "Optional. Image quality (e.g. low, medium, high).",
                Enum = Options(toolItem?.AvailableQualityOptions)
            };
            properties["size"] = new GptFunctionParameter
            {
                type = "string",
                description = "Optional. Image size in pixels as WIDTHxHEIGHT (e.g. 1024x1024).",
                Enum = Options(toolItem?.AvailableSizes)
            };
            properties["moderation"] = new GptFunctionParameter
            {
                type = "string",
                description = "Optional. Moderation level of the image provider (e.g. auto, low).",
                Enum = Options(toolItem?.AvailableModerationOptions)
            };
        }

        /// <summary>
        /// The quality as the image clients take it: trimmed and lower-case; blank gives the default.
        /// </summary>
        protected static string NormalizeImageQuality(string quality, string defaultQuality)
        {
            return string.IsNullOrWhiteSpace(quality) ? defaultQuality : quality.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// The name of a user's own media subfolder in a store: the account name without its
        /// domain, as the store would name an item. Null when there is no user name.
        /// </summary>
        public static string GetUserFolderName(string storeId, string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                return null;
            }

            var accountName = userName.Substring(userName.LastIndexOf('\\') + 1).Trim();
            if (accountName.Length == 0)
            {
                return null;
            }

            var name = ContractAgentMedia.ProposeName(storeId, accountName);
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }

        /// <summary>
        /// Where the tool creates user folders, the user's subfolder of the target folder, made
        /// when it does not exist yet; otherwise the target itself. A failure to find or make the
        /// subfolder keeps the target.
        /// </summary>
        protected async Task<MediaFolderTarget> GetTargetFolderWithUserFolderAsync(AgentToolConfig config, MediaFolderTarget target, User user)
        {
            if (config == null || !config.CreateUserFolders || target == null)
            {
                return target;
            }

            var folderName = GetUserFolderName(target.StoreId, user?.Name);
            if (folderName == null)
            {
                return target;
            }

            try
            {
                var children = await ContractBrowseTree.ChildrenOfAsync(target.StoreId, target.Id, target.Locale, 10000);
                var existing = children?.FirstOrDefault(child =>
                    string.Equals(child.Name, folderName, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    return MediaFolderTarget.From(ContractAgentReads.Describe(target.StoreId, existing.Reference.ItemId, target.Locale)) ?? target;
                }

                var backend = ContractAgentReads.Stores?.Resolve(target.StoreId);
                var folder = ContractAgentReads.Describe(target.StoreId, target.Id, target.Locale, target.Version);
                if (backend?.Mutations == null || folder == null)
                {
                    return target;
                }

                var made = EditorContractMutations.CreateByKey(backend, folder.Stub.Reference, folder.TypeKey, folderName, null, "user media folder");
                TraceLog.Info<BaseImageGenerationFunction>($"Created user media folder '{folderName}' in {target.StoreId}");
                return MediaFolderTarget.From(ContractAgentReads.Describe(target.StoreId, made.ItemId, target.Locale)) ?? target;
            }
            catch (Exception ex)
            {
                TraceLog.Warn<BaseImageGenerationFunction>($"Could not use the user media folder '{folderName}': {ex.Message}");
                return target;
            }
        }

        private static List<string> Options(string raw)
        {
            var options = (raw ?? string.Empty)
                .Split(OptionSeparators, StringSplitOptions.RemoveEmptyEntries)
                .Select(option => option.Trim())
                .Where(option => option.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return options.Count > 0 ? options : null;
        }
    }
}
