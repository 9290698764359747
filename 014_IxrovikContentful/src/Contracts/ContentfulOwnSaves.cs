using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Content;
using Ixrovik.Integrations.Kit;
using Ixrovik.Users;

namespace Ixrovik.Contentful.Contracts;

// This provider's own auto-save facts.
internal static class ContentfulOwnSaves
{
    /// <summary>A stored field was exactly null.</summary>
    internal const string StoredNullSpelling = "\0null";

    /// <summary>One Ixrovik save as the provider's fact: every field of the type, in its locale,
    /// on the document before and after the save (missing values count as null), with the
    /// same StoredNullSpelling convention. A field missing after the save is a remove.</summary>
    internal static Ixrovik.Content.Contracts.ChangeNotice Notice(
        ContentRef saved, string backendId, CdaContentType type, string typeScope,
        JsonObject before, JsonObject after, Func<CdaContentTypeField, string> localeOf,
        ChangeImage? image)
    {
        ArgumentNullException.ThrowIfNull(saved); ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(before); ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(localeOf);
        var values = new List<ChangeFieldValue>();
        foreach (var field in type.Fields)
        {
            // Fields with blank ids are skipped because they cannot form a template field key.
            if (string.IsNullOrWhiteSpace(field.Id)) continue;
            var locale = localeOf(field);
            var original = Stored(before, field.Id, locale);
            var value = Stored(after, field.Id, locale);
            // A field whose value is null after the save is marked as removed.
            values.Add(new ChangeFieldValue(
                ContentfulIds.TemplateField(typeScope, field.Id), original, value, value is null));
        }
        return ContentChangeFeed.OwnSave(saved, values, image, backendId);
    }

    internal static string? Stored(JsonObject fields, string fieldId, string locale)
    {
        // A missing field or a missing locale reads as null, the same as an absent value.
        if (fields[fieldId] is not JsonObject locales || !locales.TryGetPropertyValue(locale, out var node))
            return null;
        // An explicit JSON null is spelled as StoredNullSpelling, so it differs from an absent
        // value, which is null.
        if (node is null) return StoredNullSpelling;
        // A scalar string reads bare; anything structured is the canonical roundtrippable JSON.
        return node.GetValueKind() switch
        {
            JsonValueKind.String => node.GetValue<string>(),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => node.ToJsonString(),
        };
    }
}
