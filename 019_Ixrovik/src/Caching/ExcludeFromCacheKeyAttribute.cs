/*
 * Empty marker attribute that can be applied only to fields and properties.
 */
using System;

namespace Ixrovik.Caching
{
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
  public class ExcludeFromCacheKeyAttribute : Attribute
  {
  }
}
