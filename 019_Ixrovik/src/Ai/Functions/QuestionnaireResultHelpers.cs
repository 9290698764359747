/*
 * Turns raw questionnaire answers into summaries, ready for JSON serialization, that pair each
 * answer with its question prompt and option labels. Build walks the answers in order and looks up
 * each question and option by id. When a lookup fails it falls back to the raw ids, so exactly one
 * summary comes out per answer.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Models;

namespace Ixrovik.Ai.Functions
{
    [PreserveNames]
    public class QuestionnaireSelectedOptionSummary
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }
    }

    [PreserveNames]
    public class QuestionnaireAnswerSummary
    {
        [JsonProperty("questionId")]
        public string QuestionId { get; set; }

        [JsonProperty("question")]
        public string Question { get; set; }

        [JsonProperty("selectedOptions")]
        public List<QuestionnaireSelectedOptionSummary> SelectedOptions { get; set; }

        [JsonProperty("selectedItems")]
        public List<SelectedItem> SelectedItems { get; set; }

        [JsonProperty("selectedItemPaths")]
        public List<string> SelectedItemPaths { get; set; }

        [JsonProperty("uploadedDocuments")]
        public List<QuestionnaireUploadedDocument> UploadedDocuments { get; set; }

        [JsonProperty("freetext")]
        public string Freetext { get; set; }
    }

    public static class QuestionnaireAnswerSummaryBuilder
    {
        /// <summary>
        /// A null answers collection gives an empty list, and a null questions collection leaves
        /// every prompt and label equal to its id. The list fields on each summary are never null,
        /// while Freetext passes through unchanged and may be null.
        /// </summary>
        public static List<QuestionnaireAnswerSummary> Build(
            IReadOnlyCollection<QuestionnaireAnswer> answers,
            IReadOnlyCollection<QuestionnaireQuestion> questions)
        {
            var summaries = new List<QuestionnaireAnswerSummary>();

            foreach (var answer in answers ?? new List<QuestionnaireAnswer>())
            {
                // If several questions share an id, the first one wins. An unknown id makes the
                // prompt fall back to the answer's QuestionId.
                var question = questions?.FirstOrDefault(q => q.Id == answer.QuestionId);
                var prompt = question?.Prompt ?? answer.QuestionId;

                var options = new List<QuestionnaireSelectedOptionSummary>();
                foreach (var optionId in answer.SelectedOptions ?? new List<string>())
                {
                    // A label is resolved for each selected id, keeping the answer's order and any
                    // duplicates. For example, an option id "b" with no matching option yields Id
                    // "b" and Label "b".
                    var option = question?.Options?.FirstOrDefault(o => o.Id == optionId);
                    options.Add(new QuestionnaireSelectedOptionSummary
                    {
                        Id = optionId,
                        Label = option?.Label ?? optionId
                    });
                }

                var selectedItems = answer.SelectedItems ?? new List<SelectedItem>();
                // SelectedItems keeps every entry as given, while this path list drops null items
                // and blank paths, so the two lists can differ in length.
                var selectedItemPaths = selectedItems
                    .Where(i => i != null && !string.IsNullOrWhiteSpace(i.Path))
                    .Select(i => i.Path)
                    .ToList();

                summaries.Add(new QuestionnaireAnswerSummary
                {
                    QuestionId = answer.QuestionId,
                    Question = prompt,
                    SelectedOptions = options,
                    SelectedItems = selectedItems,
                    SelectedItemPaths = selectedItemPaths,
                    UploadedDocuments = answer.UploadedDocuments ?? new List<QuestionnaireUploadedDocument>(),
                    Freetext = answer.Freetext
                });
            }

            return summaries;
        }
    }
}
