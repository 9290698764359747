using System;
using Ixrovik.Services;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// The key under which per-item comment and suggestion counts are reported. The store is
    /// length-prefixed, so any store name gives one unambiguous key; a missing version counts as "*".
    /// </summary>
    public static class CommentCountKey
    {
        public static string For(CollectionItem item)
            => $"{item.Store?.Length ?? 0}:{item.Store}|{item.ItemId:D}|{item.Language}|{(item.ItemVersion.HasValue ? item.ItemVersion.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "*")}";
    }
}
