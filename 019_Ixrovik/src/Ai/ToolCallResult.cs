/*
 * Carries the outcome of one tool call: text or JSON output, content for the model, edit
 * operations, an error, an approval request, image cost and tasks still running.
 */
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.SettingsList;
using Ixrovik.Ai.StyledLayout;
using Ixrovik.Ai.StyledLayout.Data;
using Ixrovik.Data;
using Ixrovik.Data.Extensions;
using Ixrovik.Data.Repositories;
using Ixrovik.Model;
using Ixrovik.Operations;
using Ixrovik.Sites.Components;
using Ixrovik.Translations;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.ExperienceEditor.Speak.Server.Responses;
using Sitecore.Globalization;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Ai
{
    [PreserveNames]
    public class ToolCallResult
    {
        public string? Message { get; set; }
        public string? Json { get; set; }
        /// <summary>
        /// This holds any object. ToolResultContentSerializer.HasRichContent recognises it only as
        /// a list containing text or image parts.
        /// </summary>
        public object? ModelContent { get; set; }
        public List<EditOperation>? EditOperations { get; set; }
        public string? Error { get; set; }
        public ToolApprovalRequest ApprovalRequired { get; set; }
        public decimal ImageCost { get; set; } = 0m;
        public List<Task>? LongRunningTasks { get; set; }
    }
}
