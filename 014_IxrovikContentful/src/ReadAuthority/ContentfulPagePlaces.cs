/*
 * Works out where a page entry sits in the content tree and what it is called, using a Contentful
 * space snapshot or a raw entry document. PlaceOf climbs from an entry through its parent links,
 * gathering one slug segment per page until it reaches an entry with no parent link. It then
 * reverses the segments and prefixes the snapshot's content root. IsPageType, ParentIdOf and
 * SegmentOf decide each step, and all of them read localized values through Text. The two NameOf
 * overloads try the name-role fields and then the slug field, and fall back to the entry's sys id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Contentful.Cda;

namespace Ixrovik.Contentful.ReadAuthority
{
    internal static class ContentfulPagePlaces
    {
        /// <summary>
        /// The slug chain of a page entry, up to the entry without a parent link.
        /// Entries of other types keep their snapshot path.
        /// </summary>
        internal static string PlaceOf(ContentfulSpaceSnapshot snapshot, System.Guid itemId,
            ContentfulAuthorizedContentProjectionOptions options)
        {
            System.ArgumentNullException.ThrowIfNull(snapshot);
            System.ArgumentNullException.ThrowIfNull(options);

            ContentfulSpaceSnapshot.Node node = snapshot.GetNode(itemId);
            // A node that is missing or has no entry sys id is not an entry, so it has neither a
            // place nor a name.
            if (node?.EntrySysId is null)
                return null;

            CdaContentType type = snapshot.GetContentTypeForTemplate(node.TemplateId);
            if (type is null)
                return null;

            // Entries that are not pages return their snapshot path unchanged, and a blank path
            // becomes null.
            if (!IsPageType(type, options))
                return string.IsNullOrWhiteSpace(node.Path) ? null : node.Path;

            // Segments are added leaf first and reversed once the top page is reached.
            List<string> segments = new List<string>();
            HashSet<System.Guid> visited = new HashSet<System.Guid>();
            // The depth runs from 0 to 32, so at most 33 entries are walked. A chain of 34 pages
            // leaves the loop and ends at the null below.
            for (int depth = 0; depth <= 32; depth++)
            {
                // Suppose A links to B as parent and B links back to A. When A comes round a
                // second time, Add fails and no path is produced.
                if (!visited.Add(node.Id))
                    return null;                      // a cycle is a defect, never a path

                if (node.ParentUnavailable)
                    return null;

                if (node.Unplaced)
                    return null;

                // The parent is read first because a page without a parent link is the top, and
                // only the top may take its segment from the display field.
                string parentId = ParentIdOf(node, type, options, snapshot.DefaultLocale);
                string segment = SegmentOf(node, type, options, snapshot.DefaultLocale, atTop: parentId is null);
                if (segment is null)
                    return null;

                segments.Add(segment);

                // For example, leaf slug "post" under "blog", which has no parent, collects [post,
                // blog]. Reversed, that gives ContentRoot + "/blog/post".
                if (parentId is null)
                {
                    segments.Reverse();
                    return snapshot.ContentRoot + "/" + string.Join('/', segments);
                }

                // A parent that cannot be found, or is not a page, fails the whole path rather
                // than cutting it short.
                ContentfulSpaceSnapshot.Node parent = snapshot.GetNode(ContentfulIds.Entry(parentId));
                CdaContentType parentType = parent?.EntrySysId is null
                    ? null
                    : snapshot.GetContentTypeForTemplate(parent.TemplateId);
                if (parentType is null || !IsPageType(parentType, options))
                    return null;                      // the parent is not a page

                node = parent;
                type = parentType;
            }

            return null;
        }

        internal static string NameOf(ContentfulSpaceSnapshot snapshot, System.Guid itemId,
            ContentfulAuthorizedContentProjectionOptions options)
        {
            ContentfulSpaceSnapshot.Node node = snapshot.GetNode(itemId);
            if (node?.EntrySysId is null)
                return null;

            CdaContentType type = snapshot.GetContentTypeForTemplate(node.TemplateId);
            if (type is null)
                return null;

            // Fields are tried in order: the name-role fields, then the slug field. A null entry,
            // such as an unset slug field, is skipped.
            foreach (string field in ContentfulNameRole.ReadFrom(type, options.NameFields)
                .Append(options.SlugField))
            {
                if (field is null)
                    continue;

                // With fallback on, a name in any locale counts, unlike path segments, which need
                // the default locale.
                string text = Text(node, field, snapshot.DefaultLocale, fallback: true);
                if (text is { Length: > 0 })
                    return ContentfulSpaceSnapshot.Sanitize(text);
            }

            // When no field gives text, the sanitized entry sys id is used as the name.
            return ContentfulSpaceSnapshot.Sanitize(node.EntrySysId);
        }

        internal static string NameOf(JsonObject document, string displayField,
            ContentfulAuthorizedContentProjectionOptions options, string defaultLocale)
        {
            ArgumentNullException.ThrowIfNull(document);
            ArgumentNullException.ThrowIfNull(options);

            // The entry as Contentful returns it.
            JsonObject fields = document["fields"] as JsonObject;

            foreach (string field in ContentfulNameRole.ReadFrom(displayField, options.NameFields)
                .Append(options.SlugField))
            {
                if (field is null || fields?[field] is not JsonObject localized)
                    continue;

                // The default locale is used when present; otherwise the first locale listed. A
                // value that is not a string fails TryGetValue and moves on to the next field.
                JsonValue value = (localized.ContainsKey(defaultLocale)
                    ? localized[defaultLocale]
                    : localized.FirstOrDefault().Value) as JsonValue;

                if (value is not null && value.TryGetValue<string>(out string text) && text is { Length: > 0 })
                    return ContentfulSpaceSnapshot.Sanitize(text);
            }

            // Without a string sys id, an empty string is passed to Sanitize.
            JsonValue sysId = document["sys"]?["id"] as JsonValue;
            return ContentfulSpaceSnapshot.Sanitize(
                sysId is not null && sysId.TryGetValue<string>(out string id) ? id : string.Empty);
        }

        // A page type carries the slug field or is one of the home types.
        internal static bool IsPageType(CdaContentType type, ContentfulAuthorizedContentProjectionOptions options)
        {
            // An omitted slug field does not count.
            return type.Fields.Any(field => field.Id == options.SlugField && !field.Omitted)
                || options.HomeTypes.Contains(type.Sys.Id, System.StringComparer.OrdinalIgnoreCase);
        }

        // The slug in the default locale; a top entry without a slug field falls back to its
        // display field. A blank segment or one holding a slash gives none.
        private static string SegmentOf(ContentfulSpaceSnapshot.Node node, CdaContentType type,
            ContentfulAuthorizedContentProjectionOptions options, string defaultLocale, bool atTop)
        {
            // A type with a non-omitted slug field always uses the slug, in the default locale
            // only. Without a slug field, only the top entry may use its display field, and any
            // other entry gets no segment.
            string segment = type.Fields.Any(field => field.Id == options.SlugField && !field.Omitted)
                ? Text(node, options.SlugField, defaultLocale, fallback: false)
                : atTop && type.DisplayField is { Length: > 0 } display
                    ? Text(node, display, defaultLocale, fallback: false)
                    : null;

            // A slash inside one segment would break the path apart, so such a segment is rejected
            // like a blank one.
            return string.IsNullOrWhiteSpace(segment) || segment.Contains('/') ? null : segment;
        }

        private static string ParentIdOf(ContentfulSpaceSnapshot.Node node, CdaContentType type,
            ContentfulAuthorizedContentProjectionOptions options, string defaultLocale)
        {
            ContentfulRawFields values = node.Values;
            // If the type has no parent field, the entry is treated as the top of its chain.
            if (values is null || !type.Fields.Any(field => field.Id == options.ParentField))
                return null;

            JsonElement link;
            // The parent link is read in the default locale first, then in the first locale that
            // has a value.
            if (!values.TryGetValue(options.ParentField, defaultLocale, out link))
            {
                System.Collections.Generic.IReadOnlyList<string> localized = values.LocalesOf(options.ParentField);
                if (localized.Count == 0 || !values.TryGetValue(options.ParentField, localized[0], out link))
                    return null;                          // root, or unfilled
            }

            // Only a link shaped as {"sys":{"id":"..."}} with a non-empty id names a parent. Any
            // other shape returns null, so the entry counts as the top.
            return link.ValueKind == JsonValueKind.Object
                && link.TryGetProperty("sys", out JsonElement sys)
                && sys.TryGetProperty("id", out JsonElement id)
                && id.ValueKind == JsonValueKind.String
                && id.GetString() is { Length: > 0 } parentId
                    ? parentId : null;
        }

        /// <summary>
        /// Text returns string values only. The fallback flag decides whether the first listed
        /// locale is tried when the default locale has no value.
        /// </summary>
        private static string Text(ContentfulSpaceSnapshot.Node node, string field, string defaultLocale, bool fallback)
        {
            ContentfulRawFields values = node.Values;
            if (values is null)
                return null;

            JsonElement value;
            if (values.TryGetValue(field, defaultLocale, out value))
                return value.ValueKind == JsonValueKind.String ? value.GetString() : null;

            if (!fallback)
                return null;

            System.Collections.Generic.IReadOnlyList<string> localized = values.LocalesOf(field);
            return localized.Count > 0 && values.TryGetValue(field, localized[0], out value)
                && value.ValueKind == JsonValueKind.String
                    ? value.GetString() : null;
        }
    }
}
