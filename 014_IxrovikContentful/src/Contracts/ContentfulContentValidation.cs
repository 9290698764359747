using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Mapping;

namespace Ixrovik.Contentful.Contracts;

/// <summary>This backend's answer to "does this entry keep its content type's rules".</summary>
/// <remarks>
/// <para>The rules are the ones the content type declares, under the tokens
/// <see cref="ContentfulFieldValidations"/> publishes: <c>contentful:required</c> and, for a value that is
/// present, <c>contentful:size</c>, <c>contentful:range</c>, <c>contentful:in</c> and
/// <c>contentful:regexp</c>, and the same four over an array's items as <c>contentful:items.&lt;kind&gt;</c>.
/// Rules that need other reads (links, uniqueness, asset files) give no finding here. A pattern whose
/// language differs between Contentful and .NET is a rule that was not built.</para>
/// <para>The values are the entry's stored ones from the management API, or, over a person's projection,
/// the values the projection holds. A non-localized field is checked in the default locale.</para>
/// </remarks>
public sealed class ContentfulContentValidation : IContentValidation
{
    private static readonly TimeSpan PatternTimeout = TimeSpan.FromSeconds(1);

    private readonly IContentfulPilotEntries _entries;
    private readonly IContentAccess _access;
    private readonly ICmaGateway? _gateway;
    private readonly IContentfulMountAttribution? _attribution;

    /// <summary>A constructor.</summary>
    /// <param name="entries">The one-root view the validation reads through and keeps to.</param>
    /// <param name="access">The subject model's verdict; a subject that may not read is refused.</param>
    /// <param name="gateway">The management-API gateway the stored values are read from; without one the
    /// held values of <paramref name="entries"/> are checked.</param>
    /// <param name="attribution">The Actor the management reads carry.</param>
    public ContentfulContentValidation(IContentfulPilotEntries entries, IContentAccess access,
                                       ICmaGateway? gateway = null, IContentfulMountAttribution? attribution = null)
    {
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        _access = access ?? throw new ArgumentNullException(nameof(access));
        _gateway = gateway;
        _attribution = attribution;
    }

    /// <summary>The validation over a person's projection: it checks the values the projection holds.</summary>
    internal static ContentfulContentValidation OverProjection(IContentfulPilotEntries entries, IContentAccess access)
        => new(entries, access);

    /// <inheritdoc/>
    public async Task<ContentValidationAnswer> ValidateAsync(ContentRef reference, ContentValidationMoment moment,
        FieldPatch? pending = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // Another store's item, and anything that is not an entry of this one, is not this face's
        // to answer.
        if (!StringComparer.Ordinal.Equals(reference.StoreId, _entries.StoreId))
            return ContentValidationAnswer.NotServed(reference, moment);
        var entry = await _entries.FindAsync(reference.ItemId, cancellationToken).ConfigureAwait(false);
        if (entry is null)
            return ContentValidationAnswer.NotServed(reference, moment);
        if (!_access.MayRead(reference, null))
            return ContentValidationAnswer.Refused(reference, moment, "This account may not read this entry.");

        JsonObject? fields;
        if (_gateway is not null)
        {
            fields = (await _gateway.GetEntryAsync(entry.EntrySysId, cancellationToken,
                ContentfulActingCalls.Of(_attribution)).ConfigureAwait(false)).Fields;
        }
        else
        {
            fields = _entries.ValuesOf(reference.ItemId)?.Fields.ToJsonObject();
        }
        if (fields is null)
            return ContentValidationAnswer.Refused(reference, moment, "This store holds no values of the entry to check.");

        var locale = ContentLocales.IsInvariant(reference) ? _entries.DefaultLocale : reference.Locale;
        if (pending is not null)
        {
            // The pending change is checked together with the stored values, on a copy.
            fields = (JsonObject)fields.DeepClone();
            var rejected = new ContentfulFieldPatches(_entries, _access).Apply(entry, fields, pending, locale, null);
            if (rejected is not null)
                return ContentValidationAnswer.Refused(reference, moment, rejected.Message);
        }

        return ContentValidationAnswer.Checked(reference, moment, entry.Name,
            Findings(entry.ContentType, fields, locale, _entries.DefaultLocale));
    }

    /// <summary>The findings of every checked rule of the type's fields, in field order.</summary>
    internal static IReadOnlyList<ContentValidationFinding> Findings(CdaContentType type, JsonObject fields,
        string locale, string defaultLocale)
    {
        var findings = new List<ContentValidationFinding>();
        foreach (var field in type.Fields.Where(field => !field.Omitted && !field.Disabled))
        {
            var cell = (fields[field.Id] as JsonObject)?[field.Localized ? locale : defaultLocale];
            var fieldId = ContentfulIds.TemplateField(type.Sys.Id, field.Id);
            var name = string.IsNullOrWhiteSpace(field.Name) ? field.Id : field.Name;
            if (IsEmpty(cell))
            {
                if (field.Required)
                    findings.Add(Finding(ContentfulFieldValidations.RequiredToken, $"'{name}' is required.", field, fieldId));
                continue;
            }

            foreach (var validation in field.Validations ?? [])
            {
                if (Broken(validation, cell!, field.Type) is { } broken)
                    findings.Add(broken.NotBuilt
                        ? NotBuilt(ContentfulFieldValidations.TokenPrefix + broken.Kind, name, field, fieldId)
                        : Finding(ContentfulFieldValidations.TokenPrefix + broken.Kind,
                            validation.Message ?? $"'{name}' {broken.Words}.", field, fieldId));
            }
            if (cell is JsonArray items)
            {
                foreach (var validation in field.Items?.Validations ?? [])
                {
                    // One finding a rule, for the first item that breaks it.
                    var broken = items.Where(item => !IsEmpty(item))
                        .Select(item => Broken(validation, item!, field.Items!.Type))
                        .FirstOrDefault(found => found is not null);
                    if (broken is { } itemBroken)
                        findings.Add(itemBroken.NotBuilt
                            ? NotBuilt(ContentfulFieldValidations.ItemsTokenPrefix + itemBroken.Kind, name, field, fieldId)
                            : Finding(ContentfulFieldValidations.ItemsTokenPrefix + itemBroken.Kind,
                                validation.Message ?? $"An item of '{name}' {itemBroken.Words}.", field, fieldId));
                }
            }
        }
        return findings;
    }

    // The first rule of one validation the value breaks, in the order size, range, in, regexp;
    // null when it keeps them all.
    private static (string Kind, string Words, bool NotBuilt)? Broken(CdaValidation validation, JsonNode value, string? type)
    {
        if (Constraint(validation, "size") is { } size && Length(value) is { } length
            && !Within(length, size))
            return ("size", "has " + length.ToString(CultureInfo.InvariantCulture) + (value is JsonArray ? " items" : " characters")
                + ", outside the allowed " + Bounds(size), false);
        if (Constraint(validation, "range") is { } range && type is "Integer" or "Number"
            && NumberOf(value) is { } amount && !Within(amount, range))
            return ("range", "is " + amount.ToString(CultureInfo.InvariantCulture) + ", outside the allowed " + Bounds(range), false);
        if (Constraint(validation, "in") is { ValueKind: JsonValueKind.Array } allowed
            && !allowed.EnumerateArray().Any(candidate => SameValue(candidate, value)))
            return ("in", "is not one of the allowed values", false);
        if (validation.Regexp is { } regexp && value is JsonValue text && text.TryGetValue<string>(out var words))
        {
            // A pattern whose meaning differs between the two dialects is not run at all.
            if (!ContentfulPatternEquivalence.IsEquivalent(regexp.Pattern, regexp.Flags))
                return ("regexp", "", true);
            if (!Regex.IsMatch(words, regexp.Pattern, RegexOptions.None, PatternTimeout))
                return ("regexp", "does not match the required pattern", false);
        }
        return null;
    }

    private static JsonElement? Constraint(CdaValidation validation, string kind) =>
        validation.Constraints is { } constraints && constraints.TryGetValue(kind, out var value) ? value : null;

    private static double? Length(JsonNode value) => value switch
    {
        JsonArray array => array.Count,
        JsonValue text when text.TryGetValue<string>(out var words) => words.Length,
        _ => null
    };

    // Either bound may be absent; a bound that is present is inclusive.
    private static bool Within(double amount, JsonElement bounds) =>
        (!Bound(bounds, "min").HasValue || amount >= Bound(bounds, "min"))
        && (!Bound(bounds, "max").HasValue || amount <= Bound(bounds, "max"));

    private static double? Bound(JsonElement bounds, string name) =>
        bounds.ValueKind == JsonValueKind.Object && bounds.TryGetProperty(name, out var bound) && bound.TryGetDouble(out var value)
            ? value
            : null;

    private static string Bounds(JsonElement bounds) =>
        (Bound(bounds, "min"), Bound(bounds, "max")) switch
        {
            ({ } min, { } max) => $"{min.ToString(CultureInfo.InvariantCulture)} to {max.ToString(CultureInfo.InvariantCulture)}",
            ({ } min, null) => $"minimum of {min.ToString(CultureInfo.InvariantCulture)}",
            (null, { } max) => $"maximum of {max.ToString(CultureInfo.InvariantCulture)}",
            _ => "bounds"
        };

    private static bool SameValue(JsonElement candidate, JsonNode value) => candidate.ValueKind switch
    {
        JsonValueKind.String => value is JsonValue text && text.TryGetValue<string>(out var words)
            && string.Equals(words, candidate.GetString(), StringComparison.Ordinal),
        JsonValueKind.Number => NumberOf(value) is { } amount
            && candidate.TryGetDouble(out var allowed) && amount == allowed,
        _ => false
    };

    // A number whichever way the node holds it, parsed or written as a CLR value.
    private static double? NumberOf(JsonNode value) =>
        value is JsonValue number && number.GetValueKind() == JsonValueKind.Number
            ? double.Parse(number.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture)
            : null;

    // Absent, null, a blank string and an empty list all count as no value.
    private static bool IsEmpty(JsonNode? value) => value switch
    {
        null => true,
        JsonArray array => array.Count == 0,
        JsonValue text when text.TryGetValue<string>(out var words) => string.IsNullOrWhiteSpace(words),
        _ => false
    };

    private static ContentValidationFinding Finding(string token, string message, CdaContentTypeField field, Guid fieldId) =>
        new(token, ContentFindingSeverity.Error, message, field.Id, fieldId, token);

    private static ContentValidationFinding NotBuilt(string token, string name, CdaContentTypeField field, Guid fieldId) =>
        ContentValidationFinding.Failed(token, ContentValidationFailure.NotBuilt, ContentFindingSeverity.Unknown,
            $"The pattern of '{name}' means something else outside Contentful, so it was not checked here.",
            field.Id, fieldId, token);
}
