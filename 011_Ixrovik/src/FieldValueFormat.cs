/*
 * Normalizes raw field values by field type before they are stored, and supplies a text describing
 * the formats accepted. NormalizeCore strips any CDATA wrapper, lowercases the type key and hands
 * off to a branch or helper. Each path returns a FieldValueNormalizationResult that is a
 * pass-through, a deferral, a success or an error. Types whose parsing needs the whole value defer
 * while isComplete is false. Image values are turned into stored form by the caller's imageValue
 * callback.
 */
using System;
using Ixrovik.FieldSerializers;

namespace Ixrovik
{
    /// <summary>
    /// Formatting rules for field values written through/read through Ixrovik Editor.
    /// </summary>
    public static class FieldValueFormat
    {
        /// <summary>
        /// Returned as-is by GetGeneralToolInstructions, so this is the format description callers
        /// hand on; keep it in step with the branches of NormalizeCore when a field type changes.
        /// </summary>
        private static readonly string GeneralToolInstructions =
            "Image and picture fields accept `imageId`. Tree and multilist fields accept a single GUID, pipe-separated GUIDs, or a JSON array of GUIDs. Checkbox fields accept 1/0. Enhanced name value list fields accept a JSON object, a JSON array of {key, value} entries, or key=value pairs joined with `&`; they are stored URL-encoded. Enhanced droplist fields store the `value` of one of the options listed for the field. Date fields take ISO 8601 ending in Z for UTC (2026-09-21T00:00:00Z), or a human-readable date that can be normalized to it. Rich text and HTML fields accept plain HTML directly; do not wrap values in CDATA sections.";


        /// <summary>General instructions describing the accepted formats of field values.</summary>
        public static string GetGeneralToolInstructions()
        {
            return GeneralToolInstructions;
        }

        /// <summary>Unwrap a <c>&lt;![CDATA[...]]&gt;</c> wrapper if the model boxed a value into one.</summary>
        public static string StripCdataWrapper(string value)
        {
            // Null and empty return unchanged; whitespace-only input trims to empty, fails both
            // checks and returns the original untrimmed value, as any unwrapped input does.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            string trimmed = value.Trim();
            if (trimmed.StartsWith("<![CDATA[", StringComparison.Ordinal)
                && trimmed.EndsWith("]]>", StringComparison.Ordinal))
            {
                // Drops the 9-character prefix and 3-character suffix: "  <![CDATA[<p>x</p>]]> "
                // trims to length 20, and Substring(9, 8) gives "<p>x</p>".
                return trimmed.Substring(9, trimmed.Length - 12);
            }

            return value;
        }


        /// <summary>
        /// Normalize a raw value for the given field type. isComplete=false means the value is
        /// still incomplete; format parsing that wants the whole value defers until the value
        /// is complete.
        /// </summary>
        public static FieldValueNormalizationResult NormalizeCore(
            string typeKey,
            string value,
            bool isComplete,
            Func<Guid, string, string> imageValue)
        {
            value = StripCdataWrapper(value);
            if (string.IsNullOrWhiteSpace(typeKey))
            {
                return FieldValueNormalizationResult.PassThrough(value);
            }

            // Lowercased with the invariant culture, so case labels must be lowercase to match;
            // any key not listed falls to the default pass-through.
            switch (typeKey.ToLowerInvariant())
            {
                case "image":
                case "picture":
                    return NormalizeImage(value, isComplete, imageValue);

                case "enhanced treelist":
                case "multilist":
                case "tree list":
                case "treelist":
                case "treelistex":
                case "tag treelist":
                case "multiroot treelist":
                    // Reference lists are not checked while the value is incomplete; the caller
                    // gets a deferral and must call again with isComplete true.
                    if (!isComplete)
                    {
                        return FieldValueNormalizationResult.Defer();
                    }

                    // A value CanonicalFieldValues already reads as a non-empty reference list is
                    // kept, trimmed; only otherwise is it rebuilt by the GUID-list parser, whose
                    // error text becomes the result.
                    if (!string.IsNullOrWhiteSpace(value)
                        && CanonicalFieldValues.TryParseReferenceList(value.Trim(), out var refs)
                        && refs.Count > 0)
                    {
                        return FieldValueNormalizationResult.SuccessResult(value.Trim());
                    }

                    if (!FieldValueFormatParsers.TryNormalizeGuidList(value, out var normalizedGuidList, out var guidError))
                    {
                        return FieldValueNormalizationResult.ErrorResult(guidError);
                    }

                    return FieldValueNormalizationResult.SuccessResult(normalizedGuidList);

                // Checkbox values are normalized even when isComplete is false, since this branch
                // never checks it.
                case "checkbox":
                    if (!FieldValueFormatParsers.TryNormalizeCheckbox(value, out var normalizedCheckbox, out var checkboxError))
                    {
                        return FieldValueNormalizationResult.ErrorResult(checkboxError);
                    }

                    return FieldValueNormalizationResult.SuccessResult(normalizedCheckbox);

                case "enhanced name value list":
                    if (!isComplete)
                    {
                        return FieldValueNormalizationResult.Defer();
                    }

                    if (!FieldValueFormatParsers.TryNormalizeEnhancedNameValueList(value, out var normalizedNameValueList, out var nameValueError))
                    {
                        return FieldValueNormalizationResult.ErrorResult(nameValueError);
                    }

                    return FieldValueNormalizationResult.SuccessResult(normalizedNameValueList);

                case "datetime":
                case "date":
                    return NormalizeDate(value, isComplete);

                default:
                    return FieldValueNormalizationResult.PassThrough(value);
            }
        }


        private static FieldValueNormalizationResult NormalizeImage(
            string value,
            bool isComplete,
            Func<Guid, string, string> imageValue)
        {
            if (!isComplete)
            {
                return FieldValueNormalizationResult.Defer();
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                // Image omission is not universally fatal here (the general contract may not care).
                return FieldValueNormalizationResult.PassThrough(string.Empty);
            }

            string trimmed = value.Trim();
            // Splits at the first pipe: "<guid> | Hero banner" gives idPart "<guid>" and alt "Hero
            // banner"; without a pipe, alt stays null.
            int pipeIndex = trimmed.IndexOf('|');
            string idPart = pipeIndex >= 0 ? trimmed.Substring(0, pipeIndex).Trim() : trimmed;

            // A first part that is not a GUID is not rejected; the original, untrimmed value
            // passes through.
            if (!Guid.TryParse(idPart, out var imageId))
            {
                return FieldValueNormalizationResult.PassThrough(value);
            }

            string alt = pipeIndex >= 0 ? trimmed.Substring(pipeIndex + 1).Trim() : null;

            // The callback turns id and alt text into the stored value; a null return is treated
            // as failure and yields an error.
            string store = imageValue(imageId, alt);
            if (store != null)
            {
                return FieldValueNormalizationResult.SuccessResult(store);
            }

            return FieldValueNormalizationResult.ErrorResult(
                "Image and picture fields accept `imageId`.");
        }


        private static FieldValueNormalizationResult NormalizeDate(string value, bool isComplete)
        {
            if (!isComplete)
            {
                return FieldValueNormalizationResult.Defer();
            }

            // Blank dates pass through as empty; a value CanonicalFieldValues already accepts is
            // kept trimmed, and only one it rejects is re-parsed and reformatted.
            if (string.IsNullOrWhiteSpace(value))
            {
                return FieldValueNormalizationResult.PassThrough(string.Empty);
            }

            string trimmed = value.Trim();
            if (CanonicalFieldValues.TryParseDateTime(trimmed, out _, out _))
            {
                return FieldValueNormalizationResult.SuccessResult(trimmed);
            }

            if (TryParseInstant(trimmed, out var parsed))
            {
                return FieldValueNormalizationResult.SuccessResult(CanonicalFieldValues.Format(parsed, parsed.Kind == DateTimeKind.Utc));
            }

            return FieldValueNormalizationResult.ErrorResult(
                "Date fields require an ISO date or a parseable date/time string.");
        }


        /// <summary>
        /// Parses with the current culture, so the same text can read differently under different
        /// regional settings.
        /// </summary>
        internal static bool TryParseInstant(string value, out DateTime parsed)
        {
            return DateTime.TryParse(value,
                System.Globalization.CultureInfo.CurrentCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal,
                out parsed);
        }
    }

}
