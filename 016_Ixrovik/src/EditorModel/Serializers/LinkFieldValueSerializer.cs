/*
 * Serializers that turn editor field values (links, images, attachments, multi-item lists and rich
 * text) into JSON through a shared Utf8JsonWriter. Each one lists its field type names in
 * FieldTypes and writes one JSON value in WriteValue. Data flows from the field's raw XML,
 * canonical value or precomputed targets, through item lookups on context.References, and for
 * media through the EditorMediaPreview gate, into objects, strings or nulls. Items that cannot be
 * resolved or whose previews are denied come out as null, an empty string, an omitted member or an
 * "unreadable" marker; the write does not fail on them.
 */
namespace Ixrovik.EditorModel.Serializers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using System.Xml.Linq;

    using Ixrovik.Content.Editor;
    using Ixrovik.FieldSerializers;
    using Ixrovik.Content;
    using Ixrovik.Content.Contracts;
    using Ixrovik.Extensions.Links;
    using Ixrovik.Providers;

  /// <summary>
  /// Writes a link object with url, type, target, optional target-item facts, queryString and
  /// anchor. The canonical path is used when the field has LinkParts; otherwise the raw XML is
  /// parsed.
  /// </summary>
  public sealed class LinkFieldValueSerializer : EditorFieldValueSerializerBase
  {
    public override IEnumerable<string> FieldTypes
    {
      get
      {
        // All four type names share this one WriteValue, so they all get the same JSON shape.
        yield return "general link";
        yield return "enhanced internal link";
        yield return "droplink";
        yield return "droptree";
      }
    }

    public override void WriteValue(EditorFieldSourceModel field, string? value, EditorBuildContext context, Utf8JsonWriter writer)
    {
      // Fields with LinkParts are written from CanonicalValue instead of raw XML attributes, and
      // they return early.
      if (field.LinkParts != null)
      {
        WriteCanonicalLink(field, context, writer);
        return;
      }

      // A null raw value becomes empty, so GetUrl returns null and the attribute reads run on an
      // empty string.
      var raw = field.RawValue ?? string.Empty;

      writer.WriteStartObject();
      writer.WriteString("url", GetUrl(raw, field.Item.Database, context));
      writer.WriteString("type", EditorFieldXml.GetAttribute(raw, "linktype"));
      writer.WriteString("target", EditorFieldXml.GetAttribute(raw, "target"));

      var target = GetLinkTarget(raw, context);
      // The target id is tried in order: the resolved "id" attribute, then the raw value read as a
      // GUID, a path or a typed id attribute, then the field's precomputed ReferenceTarget.
      var targetId = target?.Id ?? GetReferenceTargetId(raw, context) ?? field.ReferenceTarget;

      if (targetId != null)
      {
        // This lookup passes a null language, unlike GetLinkTarget. If the target does not
        // resolve, all three target members are left out.
        var referenced = context.References?.Resolve(context.DatabaseName, targetId.Value, null);
        if (referenced != null)
        {
          writer.WriteString("targetItemName", referenced.Name);
          writer.WriteString("targetItemId", targetId.Value.ToString());
          writer.WriteString("targetItemLongId", referenced.IdPath);
        }
      }

      writer.WriteString("queryString", EditorFieldXml.GetAttribute(raw, "querystring"));
      writer.WriteString("anchor", EditorFieldXml.GetAttribute(raw, "anchor"));
      writer.WriteEndObject();
    }

    /// <summary>
    /// Canonical form: <c>{url, type, target, targetItemName, targetItemId,
    /// targetItemLongId, queryString, anchor, text, title, class, nofollow}</c>.
    /// </summary>
    private static void WriteCanonicalLink(EditorFieldSourceModel field, EditorBuildContext context, Utf8JsonWriter writer)
    {
      // The parse result is ignored; a failed parse can leave link null, so every later read uses
      // null-conditional access.
      CanonicalFieldValues.TryParseLink(field.CanonicalValue, out var link);
      var store = field.Item.Database;
      var reference = link?.Reference;

      string? url = null;
      EditorReferencedItem? resolved = null;

      // A URL is built only when the link has a reference and the field carries a resolved target.
      // Asset references go through the media preview gate, and other references go through the
      // store's link URL capability. A reference without a ReferenceTarget leaves url null.
      if (reference != null && field.ReferenceTarget is { } resolvedTarget)
      {
        resolved = context.References?.Resolve(context.DatabaseName, resolvedTarget, null);
        if (resolved != null)
        {
          url = reference.Kind == ContentReferenceKind.Asset
            ? EditorMediaPreview.Resolve(context, store, resolvedTarget, context.LanguageName)
            : LinkUrlOf(context, store, resolved.Path!);
        }
      }
      else if (reference == null)
      {
        // With no reference, the link is external and its URL is taken as parsed.
        url = link?.Url;
      }

      writer.WriteStartObject();
      writer.WriteString("url", url);
      // "internal" when a reference exists, "external" when there is only a URL or a declared
      // Type, and otherwise an empty string. Example: a Type with no reference and no URL gives
      // "external".
      writer.WriteString(
        "type",
        link is { Type: not null } || reference != null || link?.Url != null
          ? reference == null ? "external" : "internal"
          : string.Empty);
      writer.WriteString("target", link?.Window ?? string.Empty);

      if (resolved != null)
      {
        // Here the display name is preferred over the name; WriteRow does the opposite.
        writer.WriteString("targetItemName", string.IsNullOrEmpty(resolved.DisplayName) ? resolved.Name : resolved.DisplayName);
        writer.WriteString("targetItemId", resolved.Id.ToString());
        writer.WriteString("targetItemLongId", resolved.IdPath);
      }

      writer.WriteString("queryString", link?.Query ?? string.Empty);
      writer.WriteString("anchor", link?.Anchor ?? string.Empty);

      if (link?.Text != null)
        writer.WriteString("text", link.Text);
      if (link?.Title != null)
        writer.WriteString("title", link.Title);
      if (link?.CssClass != null)
        writer.WriteString("class", link.CssClass);
      // Rel is split on single spaces and matched case-insensitively, so "noopener NoFollow"
      // writes true. When no token matches, the member is left out rather than written as false.
      if (link?.Rel != null && link.Rel.Split(' ').Any(token => token.Equals("nofollow", StringComparison.OrdinalIgnoreCase)))
        writer.WriteBoolean("nofollow", true);

      writer.WriteEndObject();
    }

    /// <summary>
    /// Resolves the XML "id" attribute in the current language; returns null when there is no such
    /// attribute.
    /// </summary>
    private static EditorReferencedItem? GetLinkTarget(string raw, EditorBuildContext context)
    {
      var id = EditorFieldXml.GetIdAttribute(raw, "id");
      return id.HasValue ? context.References?.Resolve(context.DatabaseName, id.Value, context.LanguageName) : null;
    }

    /// <summary>
    /// The whole raw value is read as a GUID, or else as an item path. A GUID equal to Guid.Empty
    /// gives null and is not tried as a path.
    /// </summary>
    private static EditorReferencedItem? GetReferenceTarget(string raw, EditorBuildContext context)
    {
      if (string.IsNullOrEmpty(raw) || context.References == null)
      {
        return null;
      }

      if (Guid.TryParse(raw, out var id))
      {
        return id == Guid.Empty ? null : context.References.Resolve(context.DatabaseName, id, context.LanguageName);
      }

      return context.References.ResolveByPath(context.DatabaseName, raw, context.LanguageName);
    }

    private static Guid? GetReferenceTargetId(string raw, EditorBuildContext context)
    {
      // A raw value that starts with "{" is only ever read as a braced GUID. If that parse fails,
      // the result is null and no path or attribute lookup is tried.
      if (raw.StartsWith("{", StringComparison.Ordinal))
      {
        return Guid.TryParse(raw, out var id) && id != Guid.Empty ? id : null;
      }

      if (Guid.TryParse(raw, out var bareId) && bareId != Guid.Empty)
      {
        return bareId;
      }

      // A path lookup comes next. After that, the unresolved "id" attribute is returned, but only
      // for "internal" or "media" link types, compared case-insensitively.
      var referenceTarget = GetReferenceTarget(raw, context);
      if (referenceTarget != null)
      {
        return referenceTarget.Id;
      }

      var linkType = EditorFieldXml.GetAttribute(raw, "linktype");
      return linkType.Equals("internal", StringComparison.OrdinalIgnoreCase)
        || linkType.Equals("media", StringComparison.OrdinalIgnoreCase)
        ? EditorFieldXml.GetIdAttribute(raw, "id")
        : null;
    }

    /// <summary>
    /// Builds the URL from raw XML. Braced references and internal links map to the store's URL for
    /// the item path, media links go through the gated media preview, and anything else gives the
    /// "url" attribute.
    /// </summary>
    private static string? GetUrl(string raw, string storeId, EditorBuildContext context)
    {
      if (raw.Length == 0)
      {
        return null;
      }

      var target = raw.StartsWith("{", StringComparison.Ordinal) ? GetReferenceTarget(raw, context) : null;

      var isInternal = EditorFieldXml.GetAttribute(raw, "linktype").Equals("internal", StringComparison.OrdinalIgnoreCase);
      if (target != null || isInternal)
      {
        var targetId = EditorFieldXml.GetIdAttribute(raw, "id");

        if (target == null && !targetId.HasValue)
        {
          return null;
        }

        target ??= context.References?.Resolve(context.DatabaseName, targetId!.Value, context.LanguageName);
        return target != null ? LinkUrlOf(context, storeId, target.Path!) : null;
      }

      // This comparison is exact and case-sensitive, unlike the "internal" check above.
      if (EditorFieldXml.GetAttribute(raw, "linktype") == "media")
      {
        var mediaItem = GetLinkTarget(raw, context);
        return mediaItem != null ? EditorMediaPreview.Resolve(context, storeId, mediaItem.Id, context.LanguageName) : null;
      }

      return EditorFieldXml.GetAttribute(raw, "url");
    }

    /// <summary>
    /// Asks the store's ILinkUrlExtension to turn an item path into a URL. It returns the path
    /// itself when the path or store is blank, there is no registration lookup, the capability or
    /// its answer is missing, or the call throws. Cancellation and disposal exceptions still
    /// propagate.
    /// </summary>
    private static string LinkUrlOf(EditorBuildContext context, string storeId, string place)
    {
      var path = place ?? string.Empty;

      if (path.Length == 0 || string.IsNullOrWhiteSpace(storeId) || context.FindRegistration == null)
      {
        return path;
      }

      try
      {
        return context.FindRegistration(storeId)?.GetCapability<ILinkUrlExtension>()?.UrlOf(path) ?? path;
      }
      catch (Exception exception) when (
        exception is not OperationCanceledException and not ObjectDisposedException)
      {
        return path;
      }
    }
  }

  /// <summary>
  /// Tries three sources in order: the item named by the "mediaid" attribute, the field's picked
  /// MediaTarget, and finally the raw XML's "src" attribute. A miss at every step writes an empty
  /// string.
  /// </summary>
  public sealed class ImageFieldValueSerializer : EditorFieldValueSerializerBase
  {
    public override IEnumerable<string> FieldTypes
    {
      get
      {
        yield return "image";
      }
    }
    public override void WriteValue(EditorFieldSourceModel field, string? value, EditorBuildContext context, Utf8JsonWriter writer)
    {
      var raw = field.RawValue ?? string.Empty;
      var mediaId = EditorFieldXml.GetIdAttribute(raw, "mediaid");
      var mediaItem = mediaId == null ? null : context.References?.Resolve(context.DatabaseName, mediaId.Value, context.LanguageName);

      if (mediaItem != null)
      {
        writer.WriteStartObject();
        writer.WriteString("src", EditorMediaUrlPolicy.UseBrowserProtocol(EditorMediaPreview.Resolve(context, field.Item.Database, mediaItem.Id, context.LanguageName)));
        writer.WriteString("alt", EditorFieldXml.GetAttribute(raw, "alt"));
        writer.WriteString("idPath", mediaItem.IdPath);
        writer.WriteEndObject();
        return;
      }

      // Unlike the mediaid branch, a picked medium whose preview is denied or missing writes an
      // empty string instead of an object.
      if (field.MediaTarget is { } picked)
      {
        var src = EditorMediaPreview.AddressOf(context, field.Item.Database, picked, context.LanguageName, 0, new ContentMediaPreviewOptions(origin: context.RequestOrigin));
        if (string.IsNullOrEmpty(src))
        {
          writer.WriteStringValue(string.Empty);
          return;
        }

        writer.WriteStartObject();
        writer.WriteString("src", EditorMediaUrlPolicy.UseBrowserProtocol(src));
        writer.WriteString("alt", string.Empty);
        writer.WriteString("mediaId", picked.ToString("D"));
        writer.WriteEndObject();
        return;
      }

      if (string.IsNullOrWhiteSpace(raw))
      {
        writer.WriteStringValue(string.Empty);
        return;
      }

      // The last resort reads raw as XML. A parse failure or an empty "src" writes an empty
      // string, and src is written as-is, without UseBrowserProtocol.
      try
      {
        var element = XElement.Parse(raw);
        var src = element.Attribute("src")?.Value;
        var alt = element.Attribute("alt")?.Value;

        if (!string.IsNullOrEmpty(src))
        {
          writer.WriteStartObject();
          writer.WriteString("src", src);
          writer.WriteString("alt", alt);
          writer.WriteEndObject();
          return;
        }

        writer.WriteStringValue(string.Empty);
      }
      catch (Exception)
      {
        writer.WriteStringValue(string.Empty);
      }
    }
  }

  /// <summary>
  /// Writes attachment fields as an object of preview URL and file facts, or as null when nothing
  /// readable is found.
  /// </summary>
  public sealed class AttachmentFieldValueSerializer : EditorFieldValueSerializerBase
  {
    public override IEnumerable<string> FieldTypes
    {
      get
      {
        yield return "attachment";
      }
    }
    public override void WriteValue(EditorFieldSourceModel field, string? value, EditorBuildContext context, Utf8JsonWriter writer)
    {
      // An empty value writes {src:"", picksMedium:true} only for an attachment-kind field whose
      // owner id parses and whose store reports no binary. IsNoMedium returns false on denial, so
      // a denied reader gets null here.
      if (string.IsNullOrEmpty(value))
      {
        if (field.Kind == ContentFieldKind.Attachment
          && Guid.TryParse(field.Item?.Id, out var ownerId)
          && EditorMediaPreview.IsNoMedium(context, field.Item?.Database, ownerId, context.LanguageName))
        {
          writer.WriteStartObject();
          writer.WriteString("src", string.Empty);
          writer.WriteBoolean("picksMedium", true);
          writer.WriteEndObject();
          return;
        }

        writer.WriteNullValue();
        return;
      }

      // A picked medium other than the owner item (or any pick when the owner id does not parse)
      // takes this branch. Example: owner A with pick B lands here, while pick A falls through to
      // the lookups below.
      if (field.MediaTarget is { } picked
        && (!Guid.TryParse(field.Item?.Id, out var owner) || owner != picked))
      {
        var ( fileName, extension, mimeType ) = EditorMediaPreview.FileOf(context, field.Item?.Database, picked, context.LanguageName);
        writer.WriteStartObject();
        // src falls back to an empty string when the current-version preview is gated, and file
        // facts the store cannot supply are left out.
        writer.WriteString("src", EditorMediaUrlPolicy.UseBrowserProtocol(EditorMediaPreview.CurrentAddressOf(context, field.Item?.Database, picked, context.LanguageName, new ContentMediaPreviewOptions(origin: context.RequestOrigin)) ?? string.Empty));

        if (fileName != null)
        {
          writer.WriteString("fileName", fileName);
        }

        if (extension != null)
        {
          writer.WriteString("extension", extension);
        }

        if (mimeType != null)
        {
          writer.WriteString("mimeType", mimeType);
        }

        writer.WriteString("mediaId", picked.ToString("D"));
        writer.WriteBoolean("picksMedium", true);
        writer.WriteEndObject();
        return;
      }

      var references = context.References;
      EditorReferencedItem? mediaItem = null;

      // Fallback lookups run in order, and the first hit wins: the "mediaid" attribute, then the
      // value as a GUID with no language, then the owner item in its own language.
      var mediaId = EditorFieldXml.GetIdAttribute(field.RawValue, "mediaid");
      if (mediaId.HasValue)
      {
        mediaItem = references?.Resolve(context.DatabaseName, mediaId.Value, context.LanguageName);
      }

      if (mediaItem == null && Guid.TryParse(value, out var fieldGuid) && fieldGuid != Guid.Empty)
      {
        mediaItem = references?.Resolve(context.DatabaseName, fieldGuid, null);
      }

      if (mediaItem == null && Guid.TryParse(field.Item?.Id, out var ownerItemId) && ownerItemId != Guid.Empty)
      {
        mediaItem = references?.Resolve(context.DatabaseName, ownerItemId, field.Item.Language);
      }

      if (mediaItem != null)
      {
        var src = EditorMediaPreview.Resolve(context, field.Item?.Database, mediaItem.Id, context.LanguageName);
        // A resolved item whose gated preview is null or empty still writes null.
        if (!string.IsNullOrEmpty(src))
        {
          writer.WriteStartObject();
          writer.WriteString("src", src);
          writer.WriteString("fileName", mediaItem.DisplayName);
          writer.WriteString("extension", mediaItem.Extension);
          writer.WriteString("mimeType", mediaItem.MimeType);
          writer.WriteString("idPath", mediaItem.IdPath);
          writer.WriteEndObject();
          return;
        }
      }

      writer.WriteNullValue();
    }
  }

  /// <summary>
  /// Writes a JSON array with one object per referenced item, for tree and multi-list fields.
  /// </summary>
  public sealed class MultiListFieldValueSerializer : EditorFieldValueSerializerBase
  {
    private const int PickerThumbnailSize = 96;

    private static readonly string[] TreeTypes =
    [
      "enhanced treelist",
      "multilist",
      "treelist",
      "tree list",
      "treelistex",
      "tag treelist",
      "multiroot treelist"
    ];

    public override IEnumerable<string> FieldTypes => TreeTypes;

    public override void WriteValue(EditorFieldSourceModel field, string? value, EditorBuildContext context, Utf8JsonWriter writer)
    {
      var references = context.References;
      // A DatabaseName declared in the field source is lowercased. Without one, the context
      // database is used lowercased, and if the resolver lacks that store or is absent, the
      // context name is used unchanged.
      var declaredStore = EditorFieldSourceParameters.Extract("DatabaseName", field.Source).Trim().ToLower();
      var store = string.IsNullOrEmpty(declaredStore)
        ? context.DatabaseName.ToLower()
        : declaredStore;
      if (references == null || !references.HasDatabase(store))
        store = context.DatabaseName;

      writer.WriteStartArray();

      // Precomputed ReferenceTargets are used only when no store is declared. Every entry yields
      // exactly one array element, and null, empty or unresolved entries become the unreadable
      // marker.
      if (field.ReferenceTargets != null && string.IsNullOrEmpty(declaredStore))
      {
        var itemStore = context.DatabaseName;
        foreach (var reference in field.ReferenceTargets)
        {
          var resolved = reference is { } tokenId && tokenId != Guid.Empty && references != null
            ? references.Resolve(itemStore, tokenId, context.LanguageName)
            : null;
          if (resolved == null)
          {
            WriteUnreadable(writer);
          }
          else
          {
            // The id is written braced and upper-cased, for example "{1A2B...}". Picker facts are
            // attached only when the field declares LinkTargets.
            WriteRow(writer, reference!.Value.ToString("B").ToUpperInvariant(), resolved, field.LinkTargets == null
              ? null
              : new PickerFacts(context, itemStore, field.LinkTargets));
          }
        }

        writer.WriteEndArray();
        return;
      }

      // Otherwise the value is split on '|' with empty entries dropped, so "a||b" yields two rows.
      // Each token is a GUID or a path.
      var tokens = (value ?? string.Empty).Split(['|'], StringSplitOptions.RemoveEmptyEntries);
      foreach (var token in tokens)
      {
        var targetItem = Resolve(references, store, token, context.LanguageName);
        if (targetItem == null)
        {
          WriteUnreadable(writer);
          continue;
        }

        WriteRow(writer, token, targetItem);
      }

      writer.WriteEndArray();
    }

    /// <summary>
    /// The picker facts a row carries when the field declares link targets: a display name and, for image assets only,
    /// a preview thumbnail. Rows without them keep the plain shape.
    /// </summary>
    private readonly struct PickerFacts(EditorBuildContext context, string store, ContentLinkTargets targets)
    {
      public EditorBuildContext Context { get; } = context;

      public string Store { get; } = store;

      public ContentLinkTargets Targets { get; } = targets;
    }

    private static void WriteRow(Utf8JsonWriter writer, string id, EditorReferencedItem item, PickerFacts? picker = null)
    {
      writer.WriteStartObject();
      writer.WriteString("id", id);
      writer.WriteString("path", item.Path);
      writer.WriteString("idPath", item.IdPath);
      writer.WriteString("icon", EditorIconUrl.ForItem(item.IconPath, false));
      if (picker.HasValue)
      {
        writer.WriteString("name", string.IsNullOrEmpty(item.Name) ? item.DisplayName : item.Name);
        // A thumbnail is added only for asset targets with an "image/" MIME type whose gated 96×96
        // preview is non-null; otherwise the member is left out.
        if (picker.Value.Targets.Kind == ContentReferenceKind.Asset
          && item.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
          && EditorMediaPreview.AddressOf(
            picker.Value.Context, picker.Value.Store, item.Id, picker.Value.Context.LanguageName, 0,
            new ContentMediaPreviewOptions(PickerThumbnailSize, PickerThumbnailSize, null, null, true, null, true, true,
              picker.Value.Context.RequestOrigin)) is { } thumbnail)
        {
          writer.WriteString("thumbnail", thumbnail);
        }
      }

      writer.WriteEndObject();
    }

    /// <summary>
    /// Writes {"unreadable":true}. It is public so that other writers can emit the same marker.
    /// </summary>
    public static void WriteUnreadable(Utf8JsonWriter writer)
    {
      if (writer == null)
      {
        throw new ArgumentNullException(nameof(writer));
      }

      writer.WriteStartObject();
      writer.WriteBoolean(UnreadableMember, true);
      writer.WriteEndObject();
    }

    public const string UnreadableMember = "unreadable";

    /// <summary>
    /// A token that parses as a GUID is resolved by id, and Guid.Empty gives null; any other token
    /// is resolved as a path.
    /// </summary>
    private static EditorReferencedItem? Resolve(IEditorReferenceResolver references, string databaseName, string reference, string languageName)
    {
      if (references == null)
      {
        return null;
      }

      if (Guid.TryParse(reference, out var itemId))
      {
        return itemId == Guid.Empty ? null : references.Resolve(databaseName, itemId, languageName);
      }

      return references.ResolveByPath(databaseName, reference, languageName);
    }
  }

  /// <summary>
  /// Writes rich text as a string, using the canonical value when the value is unchanged from the
  /// raw one.
  /// </summary>
  public sealed class RichTextFieldValueSerializer : EditorFieldValueSerializerBase
  {
    public override IEnumerable<string> FieldTypes
    {
      get
      {
        yield return "Rich Text";
      }
    }

    public override void WriteValue(EditorFieldSourceModel field, string? value, EditorBuildContext context, Utf8JsonWriter writer)
    {
      writer.WriteStringValue(CanonicalOf(field, value));
    }

    /// <summary>
    /// Writes a "profile" member holding the field's Source, even when Source is null.
    /// </summary>
    public override void WriteCustomProperties(EditorFieldSourceModel field, EditorBuildContext context, Utf8JsonWriter writer)
    {
      writer.WriteStartObject();
      writer.WriteString("profile", field.Source);
      writer.WriteEndObject();
    }


    /// <summary>
    /// The field's canonical value when <paramref name="value"/> is still the field's raw value;
    /// otherwise <paramref name="value"/> itself.
    /// </summary>
    public static string CanonicalOf(EditorFieldSourceModel field, string? value) =>
      field?.CanonicalValue != null && string.Equals(value, field.RawValue, StringComparison.Ordinal)
        ? field.CanonicalValue
        : value;
  }
}
