using System;

namespace Ixrovik.Content.Contracts
{
    /// <summary>
    /// One item a prefetch scope is promised: its id, the store and native id where known, the locale where one
    /// is stated, and how much of it to warm. Two names are the same name when all of these agree.
    /// </summary>
    public sealed record ContentPrefetchName(
        Guid ItemId,
        string? StoreHint,
        string? NativeId,
        string? Locale,
        ContentPrefetchCoverage Coverage = default);
}
