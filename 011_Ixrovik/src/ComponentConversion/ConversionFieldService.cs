/*
 * Reads a content row's own field values and its type's field definitions, converts a canonical
 * value from one field type to another, and builds short text or image previews. GetTypeFields
 * filters and orders a type's definitions, and ReadOwnValues loads only the row's own values
 * through the store's browse API. GetSourceContent joins the two into truncated prompt sources.
 * ConvertValue asks FieldTypeCompatibility for a deterministic mode, then reshapes the value by
 * target category. The preview helpers resolve referenced rows through ContractRowReads to show
 * their names, and the backend, presentation and field reads turn exceptions into null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.FieldSerializers;
using Ixrovik.ComponentProviders;
using Ixrovik.Media;
using Ixrovik.Operations;

namespace Ixrovik.ComponentConversion
{
  /// <summary>
  /// Reads field definitions and own field values for component conversion, converts values
  /// between field types and builds short previews of them.
  /// Rows, versions and display labels are read through <see cref="ContractRowReads"/>.
  /// </summary>
  public class ConversionFieldService
  {
    /// <summary>
    /// Character cap for preview text; prompt values use the larger PromptValueLength instead.
    /// </summary>
    private const int PreviewTextLength = 240;

    /// <summary>
    /// Character cap applied to each value that GetSourceContent emits.
    /// </summary>
    public const int PromptValueLength = 4000;

    /// <summary>
    /// Preview image height in pixels; FillMediaPreview sets the width cap separately to 192, twice
    /// this value.
    /// </summary>
    private const int PreviewImageSize = 96;

    /// <summary>
    /// Shared listing that asks the browse API for the row's own values only, own values first, so
    /// inherited values are not read as content to convert.
    /// </summary>
    private static readonly ContentFieldListing OwnValuesListing =
      new ContentFieldListing(ContentFieldInheritance.OwnValuesOnly, ContentFieldOrder.OwnValuesFirst);

    private readonly IContentStores _stores;

    /// <summary>
    /// A null argument means the Stores property falls back to ContractPublishReads.Stores each
    /// time it is read.
    /// </summary>
    public ConversionFieldService(IContentStores stores = null)
    {
      _stores = stores;
    }

    /// <summary>
    /// Evaluated on every access and wrapped by PersonReadRoute.InScope; it may be null, which
    /// BackendOf handles with a null-conditional call.
    /// </summary>
    private IContentStores Stores => PersonReadRoute.InScope(_stores ?? ContractPublishReads.Stores);

    /// <summary>
    /// Returns null for a blank store id, for an unresolved store or when Resolve throws, so
    /// callers only need a null check.
    /// </summary>
    private ContentBackend BackendOf(string storeId)
    {
      if (string.IsNullOrWhiteSpace(storeId))
        return null;

      try
      {
        return Stores?.Resolve(storeId);
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// Looks the component type up as a content type first; if the store has no such type, it falls
    /// back to the datasource type from the renderings provider. Returns null for a blank store, an
    /// empty id or no match.
    /// </summary>
    public ContentTypeView ResolveTargetType(string storeId, Guid componentTypeId, IComponentsProvider provider)
    {
      if (string.IsNullOrWhiteSpace(storeId) || componentTypeId == Guid.Empty)
        return null;

      ContentTypeView type = ContractTypes.TypeById(storeId, componentTypeId);
      if (type != null)
        return type;

      Guid datasourceTypeId = ResolveDatasourceTypeId(componentTypeId, provider);
      return datasourceTypeId == Guid.Empty ? null : ContractTypes.TypeById(storeId, datasourceTypeId);
    }

    /// <summary>
    /// Only a RenderingsComponentProvider (after ConversionComponentSupport.Unwrap) can supply a
    /// datasource type; other providers and any exception give Guid.Empty.
    /// </summary>
    public static Guid ResolveDatasourceTypeId(Guid componentTypeId, IComponentsProvider provider)
    {
      RenderingsComponentProvider renderings = ConversionComponentSupport.Unwrap(provider) as RenderingsComponentProvider;
      if (renderings == null)
        return Guid.Empty;

      try
      {
        return renderings.ResolveDatasourceTemplateId(componentTypeId);
      }
      catch (Exception)
      {
        return Guid.Empty;
      }
    }

    /// <summary>
    /// Ordered, targetable field definitions for a content type.
    /// </summary>
    public List<ConversionFieldInfo> GetTypeFields(ContentTypeView type)
    {
      if (type == null)
        return new List<ConversionFieldInfo>();

      List<ConversionFieldInfo> fields = new List<ConversionFieldInfo>();
      // Guards against a field id listed twice; only its first occurrence is kept.
      HashSet<Guid> seen = new HashSet<Guid>();
      int index = 0;

      foreach (ContentTypeFieldView field in type.Fields ?? Array.Empty<ContentTypeFieldView>())
      {
        // Counts every listed field, skipped ones included, and becomes the fallback sort order
        // when presentation meta is missing; e.g. the third listed field gets SortOrder 3 even if
        // the first was skipped.
        index++;
        if (field == null || field.FieldId == Guid.Empty || !seen.Add(field.FieldId) || !IsContentField(field))
          continue;

        // A failed presentation read leaves Section null and SectionOrder 0, so such fields sort
        // before any field with a positive section order.
        ContentFieldPresentation presentation = SafePresentation(field);
        fields.Add(new ConversionFieldInfo
        {
          Id = field.FieldId,
          Name = field.Name,
          DisplayName = string.IsNullOrWhiteSpace(field.DisplayName) ? field.Name : field.DisplayName,
          Type = NormalizeType(field.TypeKey),
          Kind = field.Kind,
          Category = FieldTypeCompatibility.GetCategory(field.TypeKey),
          Section = presentation?.Section,
          SectionOrder = presentation?.SectionOrder ?? 0,
          SortOrder = presentation?.SortOrder ?? index
        });
      }

      // Section order first, then sort order, then name ignoring case, so fields with equal orders
      // come out alphabetically.
      return fields
        .OrderBy(f => f.SectionOrder)
        .ThenBy(f => f.SortOrder)
        .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
        .ToList();
    }

    /// <summary>
    /// Field definitions for an already-read own-values row, looked up in its own store.
    /// </summary>
    public List<ConversionFieldInfo> GetItemFields(ConversionOwnValues item)
    {
      if (item == null)
        return new List<ConversionFieldInfo>();

      // The type is looked up by the row's own type key in the row's own store, so the fields
      // describe the source item rather than any target.
      var type = ContractTypes.TypeByKey(item.StoreId, item.Row.Stub.Type);
      return GetTypeFields(type);
    }

    /// <summary>
    /// A field's presentation meta (Section, SectionOrder, SortOrder); null when it cannot be read.
    /// </summary>
    private static ContentFieldPresentation SafePresentation(ContentTypeFieldView field)
    {
      try
      {
        // Reading Presentation can throw; catching here keeps one bad field from aborting the
        // whole listing.
        return field.Presentation;
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// Rejects unnamed fields, names starting with an underscore, section-break carriers and the
    /// embedded items and content parts types, so GetTypeFields never offers them.
    /// </summary>
    private static bool IsContentField(ContentTypeFieldView field)
    {
      if (string.IsNullOrWhiteSpace(field.Name))
        return false;

      if (field.Name.StartsWith("_", StringComparison.Ordinal))
        return false;

      if (field.Kind == ContentFieldKind.CarrierSectionBreak)
        return false;

      string normalizedType = NormalizeType(field.TypeKey);
      return normalizedType != "embedded items"
          && normalizedType != "content parts";
    }

    /// <summary>
    /// Trims and lower-cases for comparison; null becomes an empty string, e.g. " Rich Text " gives
    /// "rich text".
    /// </summary>
    public static string NormalizeType(string type)
    {
      return (type ?? string.Empty).Trim().ToLowerInvariant();
    }

    public ConversionOwnValues ReadOwnValues(string storeId, Guid itemId, string locale)
    {
      // The wildcard locale "*" is rejected like blank arguments, so only a concrete locale
      // reaches the version lookup.
      if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale) || locale == "*")
        return null;

      // With no version in this locale there are no values to read, so null is returned before the
      // row is described.
      IReadOnlyList<int> numbers = ContractRowReads.VersionNumbersOf(storeId, itemId, locale);
      if (numbers == null || numbers.Count == 0)
        return null;

      ContractRow row = ContractRowReads.Describe(storeId, itemId, locale);
      return row == null ? null : ReadOwnValues(row);
    }

    /// <summary>
    /// A missing backend, a missing browse API, a thrown read or a null result each give null
    /// rather than an empty value set.
    /// </summary>
    public ConversionOwnValues ReadOwnValues(ContractRow row)
    {
      if (row == null)
        return null;

      IContentBrowse browse = BackendOf(row.StoreId)?.Browse;
      if (browse == null)
        return null;

      IReadOnlyList<FieldValue> raw;
      try
      {
        raw = browse.FieldsOf(row.Stub.Reference, OwnValuesListing);
      }
      catch (Exception)
      {
        return null;
      }

      return raw == null ? null : new ConversionOwnValues(row, raw);
    }

    /// <summary>Canonical string for one field; null when unset or unavailable.</summary>
    public string GetOwnValue(ConversionOwnValues item, Guid fieldId)
    {
      return item?.Get(fieldId);
    }

    /// <summary>
    /// Non-empty text, rich text, link, number and date fields of the item's own values,
    /// flattened for the AI prompt. A field whose value cannot be read is skipped.
    /// </summary>
    public List<ConversionGenerateSource> GetSourceContent(ConversionOwnValues item, string componentName)
    {
      var sources = new List<ConversionGenerateSource>();
      // GetItemFields returns an empty list for a null item, so a null item yields no sources.
      foreach (ConversionFieldInfo field in GetItemFields(item))
      {
        string category = field.Category;
        if (category != FieldTypeCompatibility.CategoryText
            && category != FieldTypeCompatibility.CategoryRichText
            && category != FieldTypeCompatibility.CategoryLink
            && category != FieldTypeCompatibility.CategoryNumber
            && category != FieldTypeCompatibility.CategoryDate)
          continue;

        string value = GetOwnValue(item, field.Id);
        if (string.IsNullOrWhiteSpace(value))
          continue;

        // Each value is made readable by GetPromptText (dates formatted, links described) before
        // being cut to PromptValueLength characters.
        sources.Add(new ConversionGenerateSource
        {
          Component = componentName,
          Field = field.DisplayName,
          Type = field.Type,
          Value = ConversionText.Truncate(GetPromptText(field.Type, value), PromptValueLength)
        });
      }

      return sources;
    }

    /// <summary>
    /// Returns null for empty input or when the two types have no deterministic mode; identical
    /// types return the value unchanged.
    /// </summary>
    public string ConvertValue(string sourceType, string canonicalValue, string targetType)
    {
      if (string.IsNullOrEmpty(canonicalValue))
        return null;

      string normalizedSource = NormalizeType(sourceType);
      string normalizedTarget = NormalizeType(targetType);
      string mode = FieldTypeCompatibility.GetDeterministicMode(normalizedSource, normalizedTarget);
      if (mode == FieldTypeCompatibility.None)
        return null;

      // A copy between differently named types in one category still falls through to the
      // reshaping below, e.g. multi-line text copied to single-line text.
      if (mode == FieldTypeCompatibility.Copy && normalizedSource == normalizedTarget)
        return canonicalValue;

      string sourceCategory = FieldTypeCompatibility.GetCategory(normalizedSource);
      string targetCategory = FieldTypeCompatibility.GetCategory(normalizedTarget);

      switch (targetCategory)
      {
        case FieldTypeCompatibility.CategoryText:
        {
          // Rich text becomes plain text that keeps line breaks only for multi-line targets; dates
          // are reformatted; number and text sources pass as they are.
          string text = sourceCategory == FieldTypeCompatibility.CategoryRichText
            ? ConversionText.HtmlToPlainText(canonicalValue, !FieldTypeCompatibility.IsSingleLine(normalizedTarget))
            : (sourceCategory == FieldTypeCompatibility.CategoryDate ? FormatDate(canonicalValue) : canonicalValue);
          // Single-line targets then have any remaining line breaks flattened, so a memo copied
          // into single-line text ends up on one line.
          return FieldTypeCompatibility.IsSingleLine(normalizedTarget)
            ? ConversionText.FlattenToSingleLine(text)
            : text;
        }

        case FieldTypeCompatibility.CategoryRichText:
          // GetDeterministicMode only admits text or rich text here; rich text is kept and plain
          // text is wrapped as HTML.
          return sourceCategory == FieldTypeCompatibility.CategoryRichText
            ? canonicalValue
            : ConversionText.PlainTextToHtml(canonicalValue);

        case FieldTypeCompatibility.CategoryMedia:
          // A media value passes only when it parses as an image; otherwise null is returned.
          return CanonicalFieldValues.TryParseImage(canonicalValue, out _) ? canonicalValue : null;

        case FieldTypeCompatibility.CategoryList:
          // A list source is copied; a single reference becomes a one-element reference list, and
          // an unparsable reference gives null.
          if (sourceCategory != FieldTypeCompatibility.CategoryReference)
            return canonicalValue;
          return ContentReferenceValue.TryParse(canonicalValue, out var singleReference) && singleReference != null
            ? CanonicalFieldValues.FormatReferenceList(new[] { singleReference })
            : null;

        case FieldTypeCompatibility.CategoryReference:
          // From a list only the first reference is kept, e.g. a list of three items becomes its
          // first item's reference; an empty or unparsable list gives null.
          if (sourceCategory != FieldTypeCompatibility.CategoryList)
            return canonicalValue;
          return CanonicalFieldValues.TryParseReferenceList(canonicalValue, out var references) && references.Count > 0
            ? references[0].Format()
            : null;

        default:
          // Link, number, date and checkbox targets only arrive here as copies between differently
          // named keys, e.g. integer to number, and keep the value.
          return canonicalValue;
      }
    }

    /// <summary>
    /// Human-readable variant of a canonical value for prompt construction.
    /// </summary>
    public string GetPromptText(string type, string canonicalValue)
    {
      if (string.IsNullOrEmpty(canonicalValue))
        return string.Empty;

      // GetCategory trims and ignores case itself. Links are described without a store, so a
      // referenced target shows as its formatted reference, not a resolved place.
      switch (FieldTypeCompatibility.GetCategory(type))
      {
        case FieldTypeCompatibility.CategoryDate:
          return FormatDate(canonicalValue);

        case FieldTypeCompatibility.CategoryLink:
          return DescribeLink(canonicalValue, null, null);

        default:
          return canonicalValue;
      }
    }

    /// <summary>HasValue is false when the value is empty or has nothing to show.</summary>
    public ConversionValuePreview BuildPreview(string type, string canonicalValue, string storeId, string locale)
    {
      // Empty values short-circuit. Otherwise HasValue starts true and is cleared at the end only
      // if neither text nor an image URL was produced.
      if (string.IsNullOrEmpty(canonicalValue))
        return new ConversionValuePreview { HasValue = false, Text = string.Empty };

      var preview = new ConversionValuePreview { HasValue = true };
      string normalizedType = NormalizeType(type);

      // Any exception from parsing or lookups falls back to the flattened, truncated raw value, so
      // a preview object is still returned.
      try
      {
        switch (FieldTypeCompatibility.GetCategory(normalizedType))
        {
          case FieldTypeCompatibility.CategoryRichText:
            preview.Text = ConversionText.Truncate(ConversionText.HtmlToPlainText(canonicalValue, false), PreviewTextLength);
            break;

          case FieldTypeCompatibility.CategoryText:
          case FieldTypeCompatibility.CategoryNumber:
            preview.Text = ConversionText.Truncate(ConversionText.FlattenToSingleLine(canonicalValue), PreviewTextLength);
            break;

          case FieldTypeCompatibility.CategoryDate:
            preview.Text = FormatDate(canonicalValue);
            break;

          case FieldTypeCompatibility.CategoryCheckbox:
            // Only a value that parses as true shows Yes; unparsable values show No.
            preview.Text = CanonicalFieldValues.TryParseBoolean(canonicalValue, out var flag) && flag ? "Yes" : "No";
            break;

          case FieldTypeCompatibility.CategoryMedia:
            FillMediaPreview(preview, canonicalValue, storeId, locale);
            break;

          case FieldTypeCompatibility.CategoryLink:
            preview.Text = DescribeLink(canonicalValue, storeId, locale);
            break;

          case FieldTypeCompatibility.CategoryReference:
          case FieldTypeCompatibility.CategoryList:
            preview.Text = DescribeReferences(canonicalValue, storeId, locale);
            break;

          default:
            preview.Text = ConversionText.Truncate(ConversionText.FlattenToSingleLine(canonicalValue), PreviewTextLength);
            break;
        }
      }
      catch
      {
        preview.Text = ConversionText.Truncate(ConversionText.FlattenToSingleLine(canonicalValue), PreviewTextLength);
      }

      if (string.IsNullOrWhiteSpace(preview.Text) && string.IsNullOrWhiteSpace(preview.ImageUrl))
        preview.HasValue = false;

      return preview;
    }

    /// <summary>
    /// An unparsable image falls back to raw text. The asset is the image's own reference or else
    /// the first variant that has one, and its row supplies the name and the image URL.
    /// </summary>
    private void FillMediaPreview(ConversionValuePreview preview, string canonicalValue, string storeId, string locale)
    {
      if (!CanonicalFieldValues.TryParseImage(canonicalValue, out CanonicalImage image) || image == null)
      {
        preview.Text = ConversionText.Truncate(ConversionText.FlattenToSingleLine(canonicalValue), PreviewTextLength);
        return;
      }

      ContentReferenceValue asset = image.Asset
        ?? image.Variants?.Select(v => v.Asset).FirstOrDefault(a => a != null);
      Guid? assetId = ContractRowReads.ReferenceTargetIdIn(storeId, locale, asset);
      ContractRow media = assetId.HasValue ? ContractRowReads.Describe(storeId, assetId.Value, locale) : null;
      // Alt text wins over the media row's display name; if both are empty, media.Name is tried
      // after the URL step.
      preview.Text = string.IsNullOrWhiteSpace(image.Alt) ? (media?.DisplayName ?? string.Empty) : image.Alt;

      if (media != null)
      {
        try
        {
          // The URL is capped at 192 by 96 pixels, includes the server origin of the current
          // request and is protected; if it fails, there is no image but the text stays.
          preview.ImageUrl = MediaUrl.Resolve(media.ItemId, new MediaUrlOptions
          {
            MaxWidth = 192,
            MaxHeight = PreviewImageSize,
            IncludeServerUrl = true,
            ProtectUrl = true
          }, Helper.GetRequestOrigin());
        }
        catch
        {
          preview.ImageUrl = null;
        }

        if (string.IsNullOrWhiteSpace(preview.Text))
          preview.Text = media.Name;
      }
    }

    /// <summary>
    /// Unparsable values come back unchanged. A value at exactly midnight prints as yyyy-MM-dd, and
    /// any other time prints as yyyy-MM-dd HH:mm.
    /// </summary>
    private static string FormatDate(string canonicalValue)
    {
      if (string.IsNullOrWhiteSpace(canonicalValue))
        return string.Empty;

      if (!CanonicalFieldValues.TryParseDateTime(canonicalValue, out DateTime value, out _))
        return canonicalValue;

      return value.TimeOfDay == TimeSpan.Zero
        ? value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
        : value.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The target is the link URL, else the referenced row's Place when a store is given, else the
    /// formatted reference. The result is "text → target" when both exist, otherwise whichever
    /// exists, or empty.
    /// </summary>
    private static string DescribeLink(string canonicalValue, string storeId, string locale)
    {
      if (!CanonicalFieldValues.TryParseLink(canonicalValue, out CanonicalLink link) || link == null)
        return ConversionText.Truncate(canonicalValue, PreviewTextLength);

      string target = link.Url;
      if (string.IsNullOrWhiteSpace(target) && link.Reference != null && storeId != null)
      {
        Guid? targetId = ContractRowReads.ReferenceTargetIdIn(storeId, locale, link.Reference);
        target = targetId.HasValue ? ContractRowReads.Describe(storeId, targetId.Value, locale)?.Place : null;
      }
      if (string.IsNullOrWhiteSpace(target) && link.Reference != null)
        target = link.Reference.Format();

      if (!string.IsNullOrWhiteSpace(link.Text) && !string.IsNullOrWhiteSpace(target))
        return link.Text + " → " + target;

      return string.IsNullOrWhiteSpace(link.Text) ? target ?? string.Empty : link.Text;
    }

    /// <summary>
    /// Accepts a reference list or a single reference and names at most the first three resolved
    /// targets. E.g. five references with two names resolved gives "A, B (+3)"; if none resolve it
    /// gives "5 item(s)".
    /// </summary>
    private static string DescribeReferences(string canonicalValue, string storeId, string locale)
    {
      var references = new List<ContentReferenceValue>();
      if (CanonicalFieldValues.TryParseReferenceList(canonicalValue, out var list))
        references.AddRange(list);
      else if (ContentReferenceValue.TryParse(canonicalValue, out var single) && single != null)
        references.Add(single);

      if (references.Count == 0)
        return ConversionText.Truncate(ConversionText.FlattenToSingleLine(canonicalValue), PreviewTextLength);

      var names = references
        .Take(3)
        .Select(reference =>
        {
          Guid? id = ContractRowReads.ReferenceTargetIdIn(storeId, locale, reference);
          return id.HasValue ? ContractRowReads.Describe(storeId, id.Value, locale)?.DisplayName : null;
        })
        .Where(name => !string.IsNullOrWhiteSpace(name))
        .ToList();

      string text = string.Join(", ", names);
      if (references.Count > names.Count)
        text = names.Count > 0 ? text + $" (+{references.Count - names.Count})" : $"{references.Count} item(s)";
      return text;
    }
  }
}
