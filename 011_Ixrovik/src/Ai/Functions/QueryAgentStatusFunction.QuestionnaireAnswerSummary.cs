/*
 * Turns questionnaire answers into display-ready summaries by pairing each answer with its
 * question by id and resolving option ids to labels. Build walks the answers in order, looks up
 * the question, falls back to raw ids when a question or option can't be found, copies selected
 * items with the question's root store stamped on them, and collects their non-blank paths. The
 * two summary classes are the JSON shapes, with fixed property names, that Build fills.
 */
using Newtonsoft.Json;
using Ixrovik.Models;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Ai.Functions
{
	/// <summary>
	/// Summary of a selected questionnaire option with its label.
	/// </summary>
	[Ixrovik.PreserveNames]
	public class QuestionnaireSelectedOptionSummary
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("label")]
		public string Label { get; set; }
	}

	/// <summary>
	/// Summary of a questionnaire answer with question context for display.
	/// </summary>
	[Ixrovik.PreserveNames]
	public class QuestionnaireAnswerSummary
	{
		[JsonProperty("questionId")]
		public string QuestionId { get; set; }

		[JsonProperty("question")]
		public string Question { get; set; }

		[JsonProperty("selectedOptions")]
		public List<QuestionnaireSelectedOptionSummary> SelectedOptions { get; set; }

		[JsonProperty("selectedItems")]
		public List<Ixrovik.Models.SelectedItem> SelectedItems { get; set; }

		[JsonProperty("selectedItemPaths")]
		public List<string> SelectedItemPaths { get; set; }

		[JsonProperty("uploadedDocuments")]
		public List<QuestionnaireUploadedDocument> UploadedDocuments { get; set; }

		[JsonProperty("freetext")]
		public string Freetext { get; set; }
	}

	/// <summary>
	/// Build answer summaries that pair questionnaire answers with their original questions.
	/// </summary>
	public static class QuestionnaireAnswerSummaryBuilder
	{
		/// <summary>
		/// Returns one summary per answer, in input order, and never returns null; each answer's
		/// question is found by a linear scan of questions.
		/// </summary>
		public static List<QuestionnaireAnswerSummary> Build(
			IReadOnlyCollection<QuestionnaireAnswer> answers,
			IReadOnlyCollection<QuestionnaireQuestion> questions)
		{
			var results = new List<QuestionnaireAnswerSummary>();

			// A null answers collection yields an empty list rather than throwing.
			foreach (var answer in answers ?? new List<QuestionnaireAnswer>())
			{
				// If several questions share an id, the first one wins; a null questions
				// collection leaves question null for every answer.
				var question = questions?.FirstOrDefault(q => q.Id == answer.QuestionId);
				// With no matching question, the id stands in for the prompt, e.g. an answer for
				// "q7" with no question "q7" gets Question "q7".
				var questionText = question?.Prompt ?? answer.QuestionId;
				var selectedOptions = new List<QuestionnaireSelectedOptionSummary>();

				foreach (var optionId in answer.SelectedOptions ?? new List<string>())
				{
					// An option id not found on the question keeps its id as the label, so "opt2"
					// with no match becomes Id "opt2", Label "opt2".
					var option = question?.Options?.FirstOrDefault(o => o.Id == optionId);
					selectedOptions.Add(new QuestionnaireSelectedOptionSummary
					{
						Id = optionId,
						Label = option?.Label ?? optionId
					});
				}

				// Null entries stay null so positions match the input, and each copy takes its
				// Store from the question's RootStore, which is null when no question matched.
				var selectedItems = (answer.SelectedItems ?? new List<Ixrovik.Models.SelectedItem>())
					.Select(item => item == null
						? null
						: new Ixrovik.Models.SelectedItem
						{
							Id = item.Id,
							Store = question?.RootStore,
							Name = item.Name,
							Path = item.Path,
							IncludeSubitems = item.IncludeSubitems
						})
					.ToList();

				// Skips null items and blank paths, so this list can be shorter than
				// SelectedItems.
				var selectedItemPaths = selectedItems
					.Where(item => item != null && !string.IsNullOrWhiteSpace(item.Path))
					.Select(item => item.Path)
					.ToList();

				// UploadedDocuments is never null in the summary, while Freetext is copied as is
				// and may be null.
				results.Add(new QuestionnaireAnswerSummary
				{
					QuestionId = answer.QuestionId,
					Question = questionText,
					SelectedOptions = selectedOptions,
					SelectedItems = selectedItems,
					SelectedItemPaths = selectedItemPaths,
					UploadedDocuments = answer.UploadedDocuments ?? new List<QuestionnaireUploadedDocument>(),
					Freetext = answer.Freetext
				});
			}

			return results;
		}
	}
}
