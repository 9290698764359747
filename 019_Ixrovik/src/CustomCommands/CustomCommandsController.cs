using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Mvc;
using Ixrovik.Utils;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;

namespace Ixrovik.CustomCommands
{
    /// <summary>
    /// DTO returned to the client for a single custom command.
    /// </summary>
    public class CustomCommandDto
    {
        public Guid Id { get; set; }
        public string Label { get; set; }
        public string SvgIcon { get; set; }
        public string CommandType { get; set; }
        /// <summary>
        /// From the item's Sort Order field, or its list position when that is not a whole number;
        /// the returned list is not sorted by it.
        /// </summary>
        public int SortOrder { get; set; }
        /// <summary>
        /// Empty for non-agent commands and for agent commands whose profile is missing or
        /// unreadable.
        /// </summary>
        public Dictionary<string, object> Settings { get; set; }
    }

    /// <summary>
    /// Controller that serves the list of custom command buttons configured
    /// in the custom commands settings item.
    /// </summary>
    [SessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
    public class CustomCommandsController : BaseController
    {
        /// <summary>
        /// Both dependencies are required; a null throws at construction.
        /// </summary>
        public CustomCommandsController(ITraceLog traceLog, IxrovikSettings ixrovikSettings)
        {
            if(traceLog == null)
                throw new ArgumentNullException("traceLog");
            _traceLog = traceLog;

            if (ixrovikSettings == null)
                throw new ArgumentNullException("ixrovikSettings");
            _ixrovikSettings = ixrovikSettings;
        }

        private readonly ITraceLog _traceLog;
        private readonly IxrovikSettings _ixrovikSettings;

        /// <summary>
        /// Field name mapping for menu types to their Multilist field names
        /// </summary>
        private static readonly Dictionary<string, string> MenuFieldMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "toolbar", "Editor Toolbar Commands" },
            { "frameMenu", "Component Frame Menu Commands" },
            { "contextMenu", "Context Menu Commands" }
        };

        /// <summary>
        /// Returns the subset of custom commands configured for the requested menu
        /// (toolbar, frameMenu or contextMenu). Only items readable by the
        /// current user are returned.
        /// </summary>
        [HttpGet]
        public ActionResult Index(string menu = "toolbar")
        {
            // Unauthorized callers get 401 before any database access.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            try
            {
                var commands = new List<CustomCommandDto>();

                // Commands are read from the master database
                var database = Sitecore.Configuration.Factory.GetDatabase("master");
                var settingsItem = _ixrovikSettings.GetCustomCommandsSettingsItem();

                // A missing settings item, an unknown menu name or an empty field all return an
                // empty array with success, not an error.
                if (settingsItem == null)
                {
                    return JsonResult(commands);
                }

                // The map ignores case, so "Toolbar" and "toolbar" pick the same field.
                if (!MenuFieldMap.TryGetValue(menu, out var fieldName))
                {
                    _traceLog.Warn<CustomCommandsController>($"Unknown menu type: {menu}");
                    return JsonResult(commands);
                }

                var fieldValue = settingsItem[fieldName];

                if (string.IsNullOrWhiteSpace(fieldValue))
                {
                    return JsonResult(commands);
                }

                // Multilist format is pipe-separated IDs: "id1|id2|id3"
                var commandIds = fieldValue
                    .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(id => ID.TryParse(id, out var parsedId) ? parsedId : ID.Null)
                    .Where(id => id != ID.Null)
                    .ToList();

                // Unparseable IDs were already dropped. The default order counts only items that
                // exist and are readable, but an item with an unknown template still uses up its
                // number. Example: missing, B, unknown-template C, D give B 0 and D 2.
                var defaultSortOrder = 0;
                foreach (var commandId in commandIds)
                {
                    var commandItem = database.GetItem(commandId);

                    if (commandItem == null)
                        continue;

                    // Unreadable command items are dropped without a log entry.
                    if (!commandItem.Security.CanRead(Context.User))
                    {
                        continue;
                    }

                    var dto = BuildCommandDto(commandItem, database, defaultSortOrder++);
                    if (dto != null)
                    {
                        commands.Add(dto);
                    }
                }

                return JsonResult(commands);
            }
            catch (Exception e)
            {
                _traceLog.Error<CustomCommandsController>($"Error getting custom commands for menu '{menu}': {e.Message}", e);
                // The exception message becomes the HTTP status description, which cannot hold
                // line breaks.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(e.Message));
            }
        }

        /// <summary>
        /// Builds the DTO for a single custom command item based on its template.
        /// </summary>
        private CustomCommandDto BuildCommandDto(Item commandItem, Database database, int defaultSortOrder)
        {
            var templateName = commandItem.TemplateName;
            // Only the "Launch Agent Command" template is known; the match is exact and
            // case-sensitive, and other templates are logged and omitted.
            var commandType = GetCommandType(templateName);

            if (string.IsNullOrEmpty(commandType))
            {
                _traceLog.Warn<CustomCommandsController>($"Unknown command template: {templateName}");
                return null;
            }

            var dto = new CustomCommandDto
            {
                Id = commandItem.ID.Guid,
                Label = commandItem["Label"],
                SvgIcon = commandItem["SVG Icon"],
                CommandType = commandType,
                SortOrder = int.TryParse(commandItem["Sort Order"], out var sortOrder) ? sortOrder : defaultSortOrder,
                Settings = new Dictionary<string, object>()
            };

            switch (commandType)
            {
                case "agent":
                    BuildAgentSettings(dto, commandItem, database);
                    break;
                default:
                    break;
            }

            return dto;
        }

        /// <summary>
        /// Maps a template name to its command type identifier.
        /// </summary>
        private static string GetCommandType(string templateName)
        {
            switch (templateName)
            {
                case "Launch Agent Command":
                    return "agent";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads agent-specific settings (profile, initial prompt, context mode)
        /// from an agent command item.
        /// </summary>
        private void BuildAgentSettings(CustomCommandDto dto, Item commandItem, Database database)
        {
            // Every early return below keeps the command in the result, just without agent
            // settings.
            var profileId = FieldUtils.GetReferenceTargetId(commandItem, "Profile");

            if (profileId == ID.Null)
            {
                _traceLog.Warn<CustomCommandsController>($"Agent command '{commandItem.Name}' has no profile configured");
                return;
            }

            var profileItem = database.GetItem(profileId);
            if (profileItem == null)
            {
                _traceLog.Warn<CustomCommandsController>($"Agent command '{commandItem.Name}' references missing profile {profileId}");
                return;
            }

            // Do not expose command settings referencing profiles the user can't read
            if (!profileItem.Security.CanRead(Context.User))
            {
                return;
            }

            dto.Settings["profileId"] = profileId.Guid.ToString();
            dto.Settings["profileName"] = profileItem.Name;
            dto.Settings["initialPrompt"] = commandItem["Initial Prompt"] ?? "";

            // A blank Context Mode means "page"; any other value is lower-cased, so "Page" becomes
            // "page".
            var contextMode = string.IsNullOrWhiteSpace(commandItem["Context Mode"]) ? "page" : commandItem["Context Mode"];
            dto.Settings["contextMode"] = contextMode?.ToLowerInvariant() ?? "page";
        }

        /// <summary>
        /// Removes newlines from error messages so they can be used as a status description.
        /// </summary>
        private static string SanitizeErrorMessage(string message)
        {
            // CRLF is replaced first so a Windows line break becomes one space, not two; a null
            // message gets the generic text.
            return message?.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ") ?? "An error occurred";
        }
    }
}
