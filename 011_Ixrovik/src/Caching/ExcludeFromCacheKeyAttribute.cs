using System;

namespace Ixrovik.Caching;

/// <summary>
/// Marks a property or field that must NOT participate in a cache key even though it is scalar and otherwise
/// reflectable, for example <c>[ExcludeFromCacheKey] public int Max { get; set; }</c>.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class ExcludeFromCacheKeyAttribute : Attribute
{
}
