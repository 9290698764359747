/*
 * Classifies field type keys into categories and decides which per-field modes are allowed between
 * a source and a target type. GetCategory maps known keys to a category, ignoring case; blank keys
 * count as text and unknown keys as other. GetDeterministicMode derives copy, convert or none from
 * the target and source categories, and ConversionFieldService.ConvertValue checks it before
 * reshaping a value. IsLegalMode combines it with CanRewrite and CanGenerate to validate a chosen
 * mode.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.ComponentConversion
{
  public static class FieldTypeCompatibility
  {
    public const string Copy = "copy";
    public const string Convert = "convert";
    public const string Rewrite = "rewrite";
    public const string None = "none";
    public const string CategoryText = "text";
    public const string CategoryRichText = "rich-text";
    public const string CategoryMedia = "media";
    public const string CategoryLink = "link";
    public const string CategoryList = "list";
    public const string CategoryReference = "reference";
    public const string CategoryNumber = "number";
    public const string CategoryDate = "date";
    public const string CategoryCheckbox = "checkbox";
    public const string CategoryOther = "other";

    /// <summary>
    /// Lookups ignore case and GetCategory trims first, so " Rich Text " maps to rich-text.
    /// </summary>
    private static readonly Dictionary<string, string> Categories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
      ["single-line text"] = CategoryText,
      ["multi-line text"] = CategoryText,
      ["text"] = CategoryText,
      ["memo"] = CategoryText,
      ["droplist"] = CategoryText,
      ["grouped droplist"] = CategoryText,
      ["rich text"] = CategoryRichText,
      ["html"] = CategoryRichText,
      ["image"] = CategoryMedia,
      ["thumbnail"] = CategoryMedia,
      ["picture"] = CategoryMedia,
      ["general link"] = CategoryLink,
      ["general link with search"] = CategoryLink,
      ["link"] = CategoryLink,
      ["multilist"] = CategoryList,
      ["multilist with search"] = CategoryList,
      ["treelist"] = CategoryList,
      ["tree list"] = CategoryList,
      ["treelistex"] = CategoryList,
      ["treelist with search"] = CategoryList,
      ["enhanced treelist"] = CategoryList,
      ["multiroot treelist"] = CategoryList,
      ["tag treelist"] = CategoryList,
      ["checklist"] = CategoryList,
      ["droplink"] = CategoryReference,
      ["droptree"] = CategoryReference,
      ["grouped droplink"] = CategoryReference,
      ["reference"] = CategoryReference,
      ["integer"] = CategoryNumber,
      ["number"] = CategoryNumber,
      ["date"] = CategoryDate,
      ["datetime"] = CategoryDate,
      ["checkbox"] = CategoryCheckbox
    };

    public static string GetCategory(string typeKey)
    {
      // A blank type key counts as text rather than other.
      if (string.IsNullOrWhiteSpace(typeKey))
        return CategoryText;

      return Categories.TryGetValue(typeKey.Trim(), out var category) ? category : CategoryOther;
    }

    public static bool IsTextual(string typeKey)
    {
      string category = GetCategory(typeKey);
      return category == CategoryText || category == CategoryRichText;
    }

    /// <summary>
    /// Identical keys are always copy; otherwise the target category decides. E.g. multi-line to
    /// single-line text is convert because line breaks must be flattened, while single-line to
    /// multi-line is copy.
    /// </summary>
    public static string GetDeterministicMode(string sourceTypeKey, string targetTypeKey)
    {
      string sourceType = (sourceTypeKey ?? string.Empty).Trim().ToLowerInvariant();
      string targetType = (targetTypeKey ?? string.Empty).Trim().ToLowerInvariant();
      if (sourceType == targetType)
        return Copy;

      string sourceCategory = GetCategory(sourceType);
      string targetCategory = GetCategory(targetType);
      switch (targetCategory)
      {
        case CategoryText:
          if (sourceCategory == CategoryText)
            return !IsSingleLine(targetType) || IsSingleLine(sourceType) ? Copy : Convert;
          // Rich text, number and date sources can become text; list, link, media, checkbox and
          // other sources cannot.
          return sourceCategory == CategoryRichText || sourceCategory == CategoryNumber ||
                 sourceCategory == CategoryDate ? Convert : None;

        case CategoryRichText:
          return sourceCategory == CategoryText || sourceCategory == CategoryRichText ? Convert : None;

        case CategoryMedia:
          // Crossing between picture and the other media types is a convert.
          return sourceCategory != CategoryMedia
            ? None
            : (sourceType == "picture") != (targetType == "picture") ? Convert : Copy;

        case CategoryLink:
          return sourceCategory == CategoryLink ? Copy : None;

        case CategoryList:
          // Lists and single references convert both ways: a reference becomes a one-item list,
          // and a list keeps its first entry.
          return sourceCategory == CategoryList ? Copy : sourceCategory == CategoryReference ? Convert : None;

        case CategoryReference:
          return sourceCategory == CategoryReference ? Copy : sourceCategory == CategoryList ? Convert : None;

        case CategoryNumber:
          return sourceCategory == CategoryNumber ? Copy : None;

        case CategoryDate:
          return sourceCategory == CategoryDate ? Copy : None;

        case CategoryCheckbox:
          return sourceCategory == CategoryCheckbox ? Copy : None;
      }

      // A target of category other only gets copy, and only when both keys are identical.
      return None;
    }

    /// <summary>
    /// Rewrite needs both sides to be text or rich text.
    /// </summary>
    public static bool CanRewrite(string sourceTypeKey, string targetTypeKey)
    {
      return IsTextual(sourceTypeKey) && IsTextual(targetTypeKey);
    }

    /// <summary>
    /// Generation accepts any text or rich-text target except the two droplist types.
    /// </summary>
    public static bool CanGenerate(string targetTypeKey)
    {
      string targetType = (targetTypeKey ?? string.Empty).Trim().ToLowerInvariant();
      return IsTextual(targetType)
        && targetType != "droplist"
        && targetType != "grouped droplist";
    }

    /// <summary>
    /// The mode is lower-cased but not trimmed. Empty is always legal, and copy and convert are
    /// both accepted whenever any deterministic mode exists, whichever one it is.
    /// </summary>
    public static bool IsLegalMode(string mode, string sourceTypeKey, string targetTypeKey)
    {
      switch ((mode ?? string.Empty).ToLowerInvariant())
      {
        case "empty": return true;
        case "generate": return CanGenerate(targetTypeKey);
        case Rewrite: return CanRewrite(sourceTypeKey, targetTypeKey);
        case Copy:
        case Convert: return GetDeterministicMode(sourceTypeKey, targetTypeKey) != None;
        default: return false;
      }
    }

    /// <summary>
    /// Single-line means single-line text, the plain text key and the two droplist types; memo,
    /// multi-line text and every other key return false.
    /// </summary>
    public static bool IsSingleLine(string typeKey)
    {
      string normalized = (typeKey ?? string.Empty).Trim().ToLowerInvariant();
      return normalized == "single-line text" || normalized == CategoryText ||
             normalized == "droplist" || normalized == "grouped droplist";
    }
  }
}
