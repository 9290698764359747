/*
 * JSON models for a questionnaire. QuestionnaireQuestion defines a prompt with its options and
 * selection rules. QuestionnaireResult returns a list of QuestionnaireAnswer entries, each linked
 * to a question by QuestionId and carrying selected options, picked items, uploaded documents and
 * free text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.Models
{
    [PreserveNames]
    public class QuestionnaireQuestion
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("prompt")]
        public string Prompt { get; set; }

        /// <summary>
        /// Starts as "options", and Newtonsoft only assigns properties present in the JSON, so a
        /// question with no "type" key keeps this value.
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; } = "options";

        [JsonProperty("options")]
        public List<QuestionnaireOption> Options { get; set; }

        [JsonProperty("default")]
        public string Default { get; set; }

        [JsonProperty("attachToTaskIfAvailable")]
        public bool AttachToTaskIfAvailable { get; set; }

        /// <summary>
        /// RootItemId, Root, TemplateFilter and PreselectedItemIds have no initializers, so each
        /// stays null unless the JSON supplies it.
        /// </summary>
        [JsonProperty("rootItemId")]
        public string RootItemId { get; set; }

        [JsonProperty("root")]
        public string Root { get; set; }

        [JsonProperty("templateFilter")]
        public string TemplateFilter { get; set; }

        [JsonProperty("preselectedItemIds")]
        public List<string> PreselectedItemIds { get; set; }

        /// <summary>
        /// AllowMultiple, AllowFreetext and Optional read false when their keys are missing.
        /// </summary>
        [JsonProperty("allowMultiple")]
        public bool AllowMultiple { get; set; }

        [JsonProperty("allowFreetext")]
        public bool AllowFreetext { get; set; }

        [JsonProperty("optional")]
        public bool Optional { get; set; }

        /// <summary>
        /// Unlike the other flags this starts as true, so only an explicit false in the JSON makes
        /// it false.
        /// </summary>
        [JsonProperty("storeInAgentDocumentStore")]
        public bool StoreInAgentDocumentStore { get; set; } = true;
    }

    /// <summary>
    /// Carries document metadata with string identifiers and a nullable UploadedDate, and holds no
    /// file bytes.
    /// </summary>
    [PreserveNames]
    public class QuestionnaireUploadedDocument
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        [JsonProperty("fileName")]
        public string FileName { get; set; }

        [JsonProperty("fileSize")]
        public long FileSize { get; set; }

        [JsonProperty("contentType")]
        public string ContentType { get; set; }

        [JsonProperty("uploadedBy")]
        public string UploadedBy { get; set; }

        [JsonProperty("uploadedDate")]
        public DateTime? UploadedDate { get; set; }
    }

    [PreserveNames]
    public class QuestionnaireOption
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }
    }

    [PreserveNames]
    public class QuestionnaireResult
    {
        [JsonProperty("answers")]
        public List<QuestionnaireAnswer> Answers { get; set; }
    }

    [PreserveNames]
    public class QuestionnaireAnswer
    {
        [JsonProperty("questionId")]
        public string QuestionId { get; set; }

        [JsonProperty("selectedOptions")]
        public List<string> SelectedOptions { get; set; }

        [JsonProperty("selectedItems")]
        public List<SelectedItem> SelectedItems { get; set; }

        [JsonProperty("uploadedDocuments")]
        public List<QuestionnaireUploadedDocument> UploadedDocuments { get; set; }

        [JsonProperty("freetext")]
        public string Freetext { get; set; }
    }

    [PreserveNames]
    public class SelectedItem
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        /// <summary>
        /// Nullable, so a missing value stays null, distinct from an explicit false.
        /// </summary>
        [JsonProperty("includeSubitems")]
        public bool? IncludeSubitems { get; set; }
    }
}
