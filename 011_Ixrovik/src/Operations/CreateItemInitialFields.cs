using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Operations
{
  /// <summary>Exact resolution of the initial fields of an item to be created.</summary>
  public static class CreateItemInitialFields
  {
    /// <summary>Resolves one field per supplied name; unknown or ambiguous names fail before persistence.</summary>
    public static Dictionary<Guid, string> Resolve(Dictionary<string, string> values, Func<string, IEnumerable<Guid>> resolve)
    {
      var resolved = new Dictionary<Guid, string>();
      foreach (KeyValuePair<string, string> entry in values ?? new Dictionary<string, string>())
      {
        // Distinct lets a resolver report the same ID more than once. Zero IDs means an unknown
        // name; two or more means an ambiguous one.
        var ids = resolve(entry.Key).Distinct().ToList();
        if (ids.Count != 1)
          throw new ArgumentException("Unknown or ambiguous initial field: " + entry.Key);
        // Two names that resolve to the same field are rejected rather than letting one silently
        // overwrite the other.
        if (resolved.ContainsKey(ids[0]))
          throw new ArgumentException("Duplicate initial field: " + entry.Key);
        resolved.Add(ids[0], entry.Value);
      }
      return resolved;
    }
  }
}
