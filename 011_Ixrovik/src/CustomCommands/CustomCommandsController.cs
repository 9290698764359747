using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using Ixrovik.Settings;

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
        /// The command's own sort order, or its list position when it has none; the returned list
        /// is not sorted by it.
        /// </summary>
        public int SortOrder { get; set; }
        /// <summary>
        /// Empty for non-agent commands and for agent commands whose profile is missing.
        /// </summary>
        public Dictionary<string, object> Settings { get; set; }
    }

    /// <summary>
    /// Controller that serves the list of custom command buttons configured
    /// in the custom commands settings.
    /// </summary>
    [SessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
    public class CustomCommandsController : BaseController
    {
        /// <summary>
        /// All dependencies are required; a null throws at construction.
        /// </summary>
        public CustomCommandsController(ITraceLog traceLog, ICustomCommandsStore commandsStore, IAgentProfileStore profileStore)
        {
            if(traceLog == null)
                throw new ArgumentNullException("traceLog");
            _traceLog = traceLog;

            if (commandsStore == null)
                throw new ArgumentNullException("commandsStore");
            _commandsStore = commandsStore;

            if (profileStore == null)
                throw new ArgumentNullException("profileStore");
            _profileStore = profileStore;
        }

        private readonly ITraceLog _traceLog;
        private readonly ICustomCommandsStore _commandsStore;
        private readonly IAgentProfileStore _profileStore;

        /// <summary>
        /// Menu types mapped to the command list of the custom commands settings.
        /// </summary>
        private static readonly Dictionary<string, Func<CustomCommandsConfig, List<Guid>>> MenuFieldMap = new Dictionary<string, Func<CustomCommandsConfig, List<Guid>>>(StringComparer.OrdinalIgnoreCase)
        {
            { "toolbar", config => config.ToolbarCommandIds },
            { "frameMenu", config => config.FrameMenuCommandIds },
            { "contextMenu", config => config.ContextMenuCommandIds }
        };

        /// <summary>
        /// Returns the subset of custom commands configured for the requested menu
        /// (toolbar, frameMenu or contextMenu).
        /// </summary>
        [HttpGet]
        public ActionResult Index(string menu = "toolbar")
        {
            // Unauthorized callers get 401 before any settings access.
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            try
            {
                var commands = new List<CustomCommandDto>();

                var settings = _commandsStore.Get();

                // Missing settings, an unknown menu name or an empty list all return an empty
                // array with success, not an error.
                if (settings == null)
                {
                    return JsonResult(commands);
                }

                // The map ignores case, so "Toolbar" and "toolbar" pick the same list.
                if (!MenuFieldMap.TryGetValue(menu, out var listOf))
                {
                    _traceLog.Warn<CustomCommandsController>($"Unknown menu type: {menu}");
                    return JsonResult(commands);
                }

                var commandIds = (listOf(settings) ?? new List<Guid>())
                    .Where(id => id != Guid.Empty)
                    .ToList();

                // Empty ids were already dropped. The default order counts only commands that
                // exist, but a command of an unknown kind still uses up its number. Example:
                // missing, B, unknown-kind C, D give B 0 and D 2.
                var defaultSortOrder = 0;
                foreach (var commandId in commandIds)
                {
                    var command = _commandsStore.GetCommand(new SettingsId(commandId));

                    if (command == null)
                        continue;

                    var dto = BuildCommandDto(command, defaultSortOrder++);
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
        /// Builds the DTO for a single custom command based on its kind.
        /// </summary>
        private CustomCommandDto BuildCommandDto(CustomCommandConfig command, int defaultSortOrder)
        {
            // Only the "agent" kind is known; the match is exact and case-sensitive, and other
            // kinds are logged and omitted.
            var commandType = GetCommandType(command.Kind);

            if (string.IsNullOrEmpty(commandType))
            {
                _traceLog.Warn<CustomCommandsController>($"Unknown command kind: {command.Kind}");
                return null;
            }

            var dto = new CustomCommandDto
            {
                Id = command.Id.Value,
                Label = command.Label,
                SvgIcon = command.SvgIcon,
                CommandType = commandType,
                SortOrder = command.SortOrder ?? defaultSortOrder,
                Settings = new Dictionary<string, object>()
            };

            switch (commandType)
            {
                case "agent":
                    BuildAgentSettings(dto, command);
                    break;
                default:
                    break;
            }

            return dto;
        }

        /// <summary>
        /// Maps a command kind to its command type identifier.
        /// </summary>
        private static string GetCommandType(string kind)
        {
            switch (kind)
            {
                case "agent":
                    return "agent";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads agent-specific settings (profile, initial prompt, context mode)
        /// from an agent command.
        /// </summary>
        private void BuildAgentSettings(CustomCommandDto dto, CustomCommandConfig command)
        {
            // Every early return below keeps the command in the result, just without agent
            // settings.
            var profileId = command.AgentProfileId;

            if (profileId == null || profileId.Value.IsEmpty)
            {
                _traceLog.Warn<CustomCommandsController>($"Agent command '{command.Key}' has no profile configured");
                return;
            }

            var profile = _profileStore.Get(profileId.Value);
            if (profile == null)
            {
                _traceLog.Warn<CustomCommandsController>($"Agent command '{command.Key}' references missing profile {profileId.Value.Value}");
                return;
            }

            dto.Settings["profileId"] = profileId.Value.Value.ToString();
            dto.Settings["profileName"] = profile.Key;
            dto.Settings["initialPrompt"] = command.InitialPrompt ?? "";

            // A blank context mode means "page"; any other value is lower-cased, so "Page" becomes
            // "page".
            var contextMode = string.IsNullOrWhiteSpace(command.ContextMode) ? "page" : command.ContextMode;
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
