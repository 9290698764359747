/*
 * Contracts for core service results: guidance sequences built from steps that each hold actions,
 * a GraphQL query suggestion for an item, single-string message and error wrappers, and results of
 * item operations (load, create, add version, rename, copy). It also holds workspace and sidebar
 * command results. The result classes fix their camelCase JSON keys with Newtonsoft JsonProperty
 * attributes. The guidance, suggestion and wrapper classes carry none, so their keys follow the
 * serializer's settings.
 */
namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Ixrovik.Operations;

    /// <summary>
    /// Innermost guidance level: one action, with a type string and the element it targets.
    /// </summary>
    [PreserveNames]
    public class GuidanceActionPayload
    {
        public string Type { get; set; }
        public string Element { get; set; }
    }

    [PreserveNames]
    public class GuidanceStepPayload
    {
        public string AgentId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string FocusElement { get; set; }
        /// <summary>
        /// Stays null unless the producer sets it, since no initializer creates an empty list.
        /// </summary>
        public List<GuidanceActionPayload> Actions { get; set; }
        public string BubblePosition { get; set; }
    }

    [PreserveNames]
    public class GuidanceSequencePayload
    {
        public string AgentId { get; set; }
        public List<GuidanceStepPayload> Steps { get; set; }
        /// <summary>
        /// A plain bool, so a sequence is not final unless the producer sets it to true.
        /// </summary>
        public bool IsFinalSequence { get; set; }
    }

    [PreserveNames]
    public class GraphqlSuggestionPayload
    {
        public Guid ItemId { get; set; }
        public string Query { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// MessageResult and ErrorResult each wrap one string, giving plain messages and errors an
    /// object shape rather than a bare string.
    /// </summary>
    [PreserveNames]
    public class MessageResult
    {
        public string Message { get; set; }
    }

    [PreserveNames]
    public class ErrorResult
    {
        public string Error { get; set; }
    }

    [PreserveNames]
    public class LoadItemResult
    {
        [JsonPropertyAttribute("command")]
        public string Command { get; set; }

        /// <summary>
        /// ItemId is a string here while the other results use Guid, and ItemVersion is an int that
        /// reads 0 when unset.
        /// </summary>
        [JsonPropertyAttribute("itemId")]
        public string ItemId { get; set; }

        [JsonPropertyAttribute("itemName")]
        public string ItemName { get; set; }

        [JsonPropertyAttribute("itemPath")]
        public string ItemPath { get; set; }

        [JsonPropertyAttribute("itemLanguage")]
        public string ItemLanguage { get; set; }

        [JsonPropertyAttribute("itemVersion")]
        public int ItemVersion { get; set; }
    }

    [PreserveNames]
    public class CreateItemResult
    {
        [JsonPropertyAttribute("id")]
        public Guid Id { get; set; }

        [JsonPropertyAttribute("name")]
        public string Name { get; set; }

        [JsonPropertyAttribute("path")]
        public string Path { get; set; }

        [JsonPropertyAttribute("templateId")]
        public Guid TemplateId { get; set; }

        [JsonPropertyAttribute("templateName")]
        public string TemplateName { get; set; }
    }

    [PreserveNames]
    public class AddVersionResult
    {
        [JsonPropertyAttribute("id")]
        public Guid Id { get; set; }

        [JsonPropertyAttribute("name")]
        public string Name { get; set; }

        [JsonPropertyAttribute("path")]
        public string Path { get; set; }

        [JsonPropertyAttribute("language")]
        public string Language { get; set; }

        [JsonPropertyAttribute("version")]
        public int Version { get; set; }

        /// <summary>
        /// Carries both the new version number and the one before it, e.g. Version 3 with
        /// PreviousVersion 2.
        /// </summary>
        [JsonPropertyAttribute("previousVersion")]
        public int PreviousVersion { get; set; }
    }

    /// <summary>
    /// Each changed value comes as an old and new pair, so a client sees both sides of the rename.
    /// </summary>
    [PreserveNames]
    public class RenameItemResult
    {
        [JsonPropertyAttribute("id")]
        public Guid Id { get; set; }

        [JsonPropertyAttribute("oldName")]
        public string OldName { get; set; }

        [JsonPropertyAttribute("newName")]
        public string NewName { get; set; }

        [JsonPropertyAttribute("oldPath")]
        public string OldPath { get; set; }

        [JsonPropertyAttribute("newPath")]
        public string NewPath { get; set; }
    }

    /// <summary>
    /// Describes both the created copy (id, name, path, parent, template) and the source it came
    /// from. The Guid properties are non-nullable and read Guid.Empty when unset.
    /// </summary>
    [PreserveNames]
    public class CopyItemResult
    {
        [JsonPropertyAttribute("id")]
        public Guid Id { get; set; }

        [JsonPropertyAttribute("name")]
        public string Name { get; set; }

        [JsonPropertyAttribute("path")]
        public string Path { get; set; }

        [JsonPropertyAttribute("parentId")]
        public Guid ParentId { get; set; }

        [JsonPropertyAttribute("parentName")]
        public string ParentName { get; set; }

        [JsonPropertyAttribute("templateId")]
        public Guid TemplateId { get; set; }

        [JsonPropertyAttribute("templateName")]
        public string TemplateName { get; set; }

        [JsonPropertyAttribute("childrenCopied")]
        public bool ChildrenCopied { get; set; }

        [JsonPropertyAttribute("sourceItemId")]
        public Guid SourceItemId { get; set; }

        [JsonPropertyAttribute("sourceItemName")]
        public string SourceItemName { get; set; }
    }

    /// <summary>
    /// Each command result pairs a Command string with the id the command targets.
    /// </summary>
    [PreserveNames]
    public class SwitchWorkspaceCommandResult
    {
        [JsonPropertyAttribute("command")]
        public string Command { get; set; }

        [JsonPropertyAttribute("workspaceId")]
        public string WorkspaceId { get; set; }
    }

    [PreserveNames]
    public class OpenSidebarCommandResult
    {
        [JsonPropertyAttribute("command")]
        public string Command { get; set; }

        [JsonPropertyAttribute("sidebarId")]
        public string SidebarId { get; set; }
    }
}
