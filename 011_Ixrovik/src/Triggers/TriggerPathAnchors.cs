using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Content;
using Ixrovik.Extensions.Places;

namespace Ixrovik.Triggers
{
    /// <summary>
    /// A trigger filter that names a <b>place</b> in the item hierarchy of a store whose places
    /// <b>follow its content</b> is, underneath the path, naming an item — and when that item moves
    /// or is renamed, the path no longer describes it.
    /// <para>
    /// So where such a pattern names <b>one item</b>, the filter carries that item's identity under
    /// <see cref="AnchorField"/>, written by the server from the store's answer. A fixed path anchors
    /// the item itself; a fixed path followed by <c>/*</c> anchors the item it sits below; any other
    /// wildcard pattern is marked <c>{broken}</c>, as is a path the store names no item at. When the
    /// store cannot be asked, the anchor is marked <c>{unresolved}</c>, and the next attempt settles it.
    /// </para>
    /// <para>
    /// The anchor is shown only to the rule's owner; anyone else gets the filter without it
    /// (<see cref="WithoutAnchor"/>), together with a problem sentence and a problem kind.
    /// </para>
    /// </summary>
    public static class TriggerPathAnchors
    {
        /// <summary>The member of <see cref="TriggerEventFilter"/> that the server keeps on a path rule.</summary>
        public const string AnchorField = "itemPathAnchor";

        private const string BrokenMember = "broken";
        private const string UnresolvedMember = "unresolved";

        /// <summary>Whether items of a store follow their content — the property of a store that makes a stored pattern a description of a position that moves under it.</summary>
        public static bool PlacesFollowContent(string storeId)
        {
            // Blank store ids, a missing extension, and any failure of the extension all read as
            // false, so nothing is anchored.
            if (string.IsNullOrWhiteSpace(storeId)) return false;
            try
            {
                return PersonReadRoute.Extensions?.Of<IDerivedPlacesExtension>(storeId)?.PlacesFollowContent ?? false;
            }
            catch (Exception)
            {
                // Whatever extension does not yet know of the store, every item of it is a
                // place of its own: nothing to anchor.
                return false;
            }
        }

        /// <summary>
        /// <paramref name="filterJson"/> with its path rule re-anchored — the identity resolved to the
        /// store's current answer and written into <see cref="AnchorField"/> — or <c>null</c> when the
        /// filter owes no decision (it carries no store or path pattern, names a store whose places do
        /// not follow their content, or is already anchored) or when the result is unchanged.
        /// A filter that cannot be parsed owes no decision either.
        /// </summary>
        /// <param name="placesFollowContent">Whether the places of the given store follow its content.</param>
        /// <param name="resolve">
        /// The store's answer: the item the pattern names within the given store, or <c>null</c> when
        /// nothing stands at the pattern. A thrown error means the answer <i>could not be asked</i>,
        /// and the anchor is written down as <c>{unresolved}</c>.
        /// </param>
        public static string Anchor(string filterJson, Func<string, bool> placesFollowContent, Func<string, string, Guid?> resolve)
        {
            if (placesFollowContent == null) throw new ArgumentNullException(nameof(placesFollowContent));
            if (resolve == null) throw new ArgumentNullException(nameof(resolve));

            var filter = Parse(filterJson);
            if (!Pending(filter, placesFollowContent, out var storeId, out var path)) return null;

            // The existing anchor (broken or unresolved, since an anchored filter is not pending)
            // is removed and written again at the end. The key is matched exactly here, while the
            // readers match it case-insensitively.
            filter.Remove(AnchorField);
            filter[AnchorField] = AnchorFor(path, prefix => resolve(storeId, prefix));

            var written = filter.ToString(Formatting.None);
            // The comparison is with the input text, so a filter that was double-encoded or spaced
            // differently counts as changed even when its anchor is the same.
            return string.Equals(written, filterJson, StringComparison.Ordinal) ? null : written;
        }

        /// <summary>
        /// Which store a filter's path pattern would be anchored in, <b>without asking the store</b> —
        /// the store named in its <c>store</c> field when <see cref="Anchor"/> would write an anchor,
        /// and <c>null</c> otherwise.
        /// </summary>
        public static string StoreToAnchorIn(string filterJson, Func<string, bool> placesFollowContent)
        {
            if (placesFollowContent == null) throw new ArgumentNullException(nameof(placesFollowContent));
            return Pending(Parse(filterJson), placesFollowContent, out var storeId, out _) ? storeId : null;
        }

        /// <summary>
        /// The anchor a path <paramref name="pattern"/> has on a store whose places follow its
        /// content. A fixed path names the item itself (scope <c>item</c>); a fixed path followed by
        /// <c>/*</c> names the item the children sit below (scope <c>below</c>). Any other wildcard, or
        /// an empty fixed part, or a path at which the store names no item, is written down as broken;
        /// a store that cannot be asked gives an unresolved anchor.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="resolve"/> is null.</exception>
        public static JObject AnchorFor(string pattern, Func<string, Guid?> resolve)
        {
            if (resolve == null) throw new ArgumentNullException(nameof(resolve));

            string place;
            string scope;

            // pattern is not null-checked here; Pending hands over a trimmed, non-empty path.
            var wildcard = pattern.IndexOf('*');
            if (wildcard < 0)
            {
                // Example: "/home/about/" gives the place "/home/about" with scope item. "/" trims
                // to an empty place and is broken.
                place = pattern.TrimEnd('/');
                scope = "item";
            }
            else if (wildcard == pattern.Length - 1 && pattern.EndsWith("/*", StringComparison.Ordinal))
            {
                place = pattern.Substring(0, pattern.Length - 2).TrimEnd('/');
                scope = "below";
            }
            else
            {
                return Broken("only a fixed path, or a fixed path followed by '/*', can be anchored to an item of this store (its places follow its content)");
            }

            if (place.Length == 0)
                return Broken("the pattern names no item: its fixed part is empty");

            Guid? itemId;
            try
            {
                itemId = resolve(place);
            }
            catch (Exception error)
            {
                // Storage unavailable is not a place that is gone: say nothing now, and let the
                // next event — or the next save of the filter — settle the question.
                return new JObject
                {
                    [UnresolvedMember] = $"the store could not be asked for '{place}' ({Why(error)}); tried again on the next event"
                };
            }

            // Both null and the empty Guid mean that nothing stands at the place.
            if (!itemId.HasValue || itemId.Value == Guid.Empty)
                return Broken($"'{place}' names no item of the store (a page's place is its slug chain; a block or an asset has none)");

            return new JObject
            {
                ["itemId"] = itemId.Value.ToString("B").ToUpperInvariant(),
                ["scope"] = scope,
                ["prefix"] = place
            };
        }

        /// <summary>
        /// Whether an anchor still covers the item an event is about — <c>true</c> (the item is
        /// the anchored one, or, for <c>below</c>, sits under it), <c>false</c> (it does not, or the
        /// anchor is broken or unresolved), and <c>null</c> when <paramref name="anchor"/> is not an
        /// anchor at all. <paramref name="ancestorIds"/> are the event item's ancestors.
        /// </summary>
        public static bool? Matches(JToken anchor, Guid? itemId, IReadOnlyCollection<Guid> ancestorIds)
        {
            if (!(anchor is JObject mark)) return null;
            // An anchor that is broken or unresolved matches nothing; an unresolved one only
            // recovers when Anchor is run again.
            if (mark[BrokenMember] != null || mark[UnresolvedMember] != null) return false;

            if (!(mark["itemId"] is JValue idToken)
                || !Guid.TryParse(idToken.ToString(), out var anchored)
                || anchored == Guid.Empty)
                return false;

            var scope = mark["scope"]?.ToString();
            if (string.Equals(scope, "item", StringComparison.Ordinal))
                return itemId.HasValue && itemId.Value == anchored;
            if (string.Equals(scope, "below", StringComparison.Ordinal))
                return ancestorIds != null && ancestorIds.Contains(anchored);

            // An unknown or missing scope matches nothing.
            return false;
        }

        /// <summary>
        /// <paramref name="filterJson"/> without its path anchor. A filter without an anchor, and a
        /// filter that is not readable, are returned unchanged.
        /// </summary>
        public static string WithoutAnchor(string filterJson)
        {
            var filter = Parse(filterJson);
            // The key is matched case-insensitively, so differently cased copies of the anchor key
            // are all removed.
            if (filter?.GetValue(AnchorField, StringComparison.OrdinalIgnoreCase) == null)
                return filterJson;
            foreach (var property in filter.Properties().Where(property =>
                         string.Equals(property.Name, AnchorField, StringComparison.OrdinalIgnoreCase)).ToList())
                property.Remove();
            return filter.ToString(Formatting.None);
        }

        /// <summary>
        /// What is wrong with a filter's path anchor, in words for its owner to read as the
        /// rule's <c>problem</c> — <c>null</c> when there is nothing to say.
        /// </summary>
        public static string ProblemOf(string filterJson)
        {
            // If both members are present, the broken text takes precedence, as it does in
            // StateOf.
            var anchor = (Parse(filterJson)?.GetValue(AnchorField, StringComparison.OrdinalIgnoreCase)) as JObject;
            return anchor?[BrokenMember] is JToken broken
                ? "The item path filter no longer names an item: " + broken
                : anchor?[UnresolvedMember] is JToken unresolved
                    ? "The item path filter is not anchored yet: " + unresolved
                    : null;
        }

        /// <summary>
        /// What state a filter's path anchor is in when it has no answer — <c>"broken"</c> or
        /// <c>"unresolved"</c> — or <c>null</c> otherwise.
        /// </summary>
        public static string ProblemKindOf(string filterJson)
        {
            return StateOf(filterJson) switch
            {
                TriggerPathAnchorState.Broken => BrokenMember,
                TriggerPathAnchorState.Unresolved => UnresolvedMember,
                _ => null
            };
        }

        internal static TriggerPathAnchorState StateOf(string filterJson)
        {
            return StateOf(Parse(filterJson));
        }

        private static TriggerPathAnchorState StateOf(JObject filter)
        {
            if (!(filter?.GetValue(AnchorField, StringComparison.OrdinalIgnoreCase) is JObject anchor))
                return TriggerPathAnchorState.None;
            if (anchor[BrokenMember] != null) return TriggerPathAnchorState.Broken;
            if (anchor[UnresolvedMember] != null) return TriggerPathAnchorState.Unresolved;
            return TriggerPathAnchorState.Anchored;
        }

        private static bool Pending(JObject filter, Func<string, bool> placesFollowContent, out string storeId, out string path)
        {
            storeId = path = string.Empty;
            // An anchored filter is never re-resolved, even after its item moves; that is the
            // point of keeping the identity. Broken and unresolved filters stay pending.
            if (filter == null || StateOf(filter) == TriggerPathAnchorState.Anchored) return false;
            var store = filter.GetValue("store", StringComparison.OrdinalIgnoreCase);
            var itemPath = filter.GetValue("itemPath", StringComparison.OrdinalIgnoreCase);
            if (store == null || store.Type != JTokenType.String
                || itemPath == null || itemPath.Type != JTokenType.String) return false;

            storeId = (string) store;
            // The store id is not trimmed, but the path is, so a path of spaces alone is not
            // anchored.
            path = ((string) itemPath).Trim();
            return !string.IsNullOrWhiteSpace(storeId) && path.Length != 0 && placesFollowContent(storeId);
        }

        private static JObject Broken(string reason)
        {
            return new JObject { [BrokenMember] = reason };
        }

        private static string Why(Exception error)
        {
            // Only the first line of the message is kept, at most 200 characters, so that a
            // stack-like message does not spill into the filter.
            var firstLine = (error.Message ?? string.Empty).Split('\n')[0].Trim();
            if (firstLine.Length == 0) return error.GetType().Name;
            return firstLine.Length <= 200 ? firstLine : firstLine.Substring(0, 200) + "…";
        }

        private static JObject Parse(string filterJson)
        {
            if (string.IsNullOrWhiteSpace(filterJson)) return null;
            try
            {
                var token = JToken.Parse(filterJson);
                // A filter that was stored as a JSON string holding JSON is decoded a second time.
                // Any value that is not an object ends as null.
                if (token.Type == JTokenType.String)
                    token = JToken.Parse(((string) token) ?? "null");
                return token as JObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
