/*
 * Reads the text completion settings: the model item from its Model field, wrapped by
 * AiModel.FromItem, and a word limit where empty or non-numeric text gives 30.
 */
using Ixrovik.Ai;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.Settings
{
	public class TextCompletionSettingsConfiguration : SettingsConfiguration
	{
		public TextCompletionSettingsConfiguration(Item textCompletionSettingsItem, Language currentLanguage, ITraceLog traceLog)
			: base(textCompletionSettingsItem, currentLanguage, traceLog)
		{
		}

		public AiModel GetModel()
		{
			var modelItem = GetItemReference("Model");
			return AiModel.FromItem(modelItem);
		}

		public int GetMaximumWordsSuggestedAtOnce()
		{
			var raw = GetFieldValue("Maximum Words Suggested At Once");
			return int.TryParse(raw, out var words) ? words : 30;
		}
	}
}
