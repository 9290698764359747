/*
 * Turns one Contentful content-type field into a ContentFieldValidation. Of collects string
 * tokens: the required token, then each validation kind under the plain prefix, then each items
 * validation kind under the items prefix. It drops duplicates and hands the same list to workflow
 * and all three run stages. CarriedPattern separately decides whether the field's first regexp
 * becomes the pattern, and a message travels only with a pattern.
 */
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;

namespace Ixrovik.Contentful.Mapping;

public static class ContentfulFieldValidations
{
    /// <summary>
    /// Every token starts with this prefix, and a kind is appended to it as is.
    /// </summary>
    public const string TokenPrefix = "contentful:";
    public const string RequiredToken = TokenPrefix + "required";
    public const string ItemsTokenPrefix = TokenPrefix + "items.";

    public static ContentFieldValidation Of(CdaContentTypeField field)
    {
        ArgumentNullException.ThrowIfNull(field);

        var tokens = new List<string>();
        if (field.Required)
        {
            tokens.Add(RequiredToken);
        }

        // A null validation list, on the field or on its items, counts as empty.
        foreach (var validation in field.Validations ?? [])
        {
            foreach (var kind in validation.Kinds)
            {
                tokens.Add(TokenPrefix + kind);
            }
        }
        foreach (var validation in field.Items?.Validations ?? [])
        {
            foreach (var kind in validation.Kinds)
            {
                tokens.Add(ItemsTokenPrefix + kind);
            }
        }

        var (pattern, message) = CarriedPattern(field);
        // Ordinal Distinct keeps each token's first occurrence, so the required token stays first
        // when present.
        var values = tokens.Distinct(StringComparer.Ordinal).ToList();
        return new ContentFieldValidation(
            required: field.Required,
            pattern: pattern,
            message: pattern is null ? null : message,
            validatorBar: null,
            workflow: values,
            validateButton: null,
            quickActionBar: null,
            runAtWorkflow: values,
            runOnRequest: values,
            runAtPublish: values);
    }

    // Only Symbol and Text fields carry a pattern, and only one whose language is the same in both dialects.
    private static (string? Pattern, string? Message) CarriedPattern(CdaContentTypeField field)
    {
        // Any other field type never gets a pattern, whatever its validations hold.
        if (field.Type is not ("Symbol" or "Text"))
        {
            return (null, null);
        }
        var regexp = (field.Validations ?? [])
            .FirstOrDefault(validation => validation.Regexp is not null)
            ?.Regexp;
        if (regexp is null)
        {
            return (null, null);
        }
        if (!ContentfulPatternEquivalence.IsEquivalent(regexp.Pattern, regexp.Flags))
        {
            return (null, null);
        }
        // The message comes from the same first validation that holds a regexp; a blank or
        // whitespace-only message becomes null.
        return (regexp.Pattern, string.IsNullOrWhiteSpace(field.Validations!.First(validation => validation.Regexp is not null).Message)
            ? null
            : field.Validations!.First(validation => validation.Regexp is not null).Message);
    }
}
