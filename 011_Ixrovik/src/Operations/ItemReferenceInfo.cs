using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.Operations
{
  /// <summary>
  /// Represents information about items that reference a given item.
  /// </summary>
  public class ItemReferenceInfo
  {
    /// <summary>
    /// The item that was searched for references.
    /// </summary>
    public ItemDescriptor Item { get; set; }

    /// <summary>
    /// Items that reference this item.
    /// </summary>
    public List<ReferencingItemInfo> ReferencingItems { get; set; }

    /// <summary>
    /// The reported number of references; <see cref="Completeness"/> says
    /// whether this is the complete total.
    /// </summary>
    public int TotalReferenceCount { get; set; }

    /// <summary>Whether the reported references are exact or bounded.</summary>
    public string Completeness { get; set; }

    /// <summary>
    /// Null when no snapshot time was recorded.
    /// </summary>
    public DateTimeOffset? AsOf { get; set; }

    /// <summary>
    /// Null is omitted from JSON, so readers must treat a missing value as unknown rather than
    /// false.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? Current { get; set; }
  }

  /// <summary>
  /// Represents information about an item that references another item.
  /// </summary>
  public class ReferencingItemInfo
  {
    /// <summary>
    /// Gets or sets the item GUID that contains the reference.
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// Gets or sets the item name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the full item path.
    /// </summary>
    public string Path { get; set; }

    /// <summary>
    /// Gets or sets the names of the fields on <see cref="Id"/> that hold the reference.
    /// </summary>
    public List<string> FieldNames { get; set; }

    /// <summary>
    /// Gets or sets the icon name/path.
    /// </summary>
    public string Icon { get; set; }

    /// <summary>
    /// Gets or sets the template name for the referencing item.
    /// </summary>
    public string TemplateName { get; set; }

    /// <summary>
    /// Gets or sets a comma-separated list of all language codes available for this item (e.g., "en, da").
    /// Languages are sorted with default first.
    /// </summary>
    public string Language { get; set; }

    /// <summary>
    /// Gets or sets the list of all language codes available for this item.
    /// Languages are sorted with default first.
    /// </summary>
    public List<string> Languages { get; set; }

    /// <summary>
    /// Gets or sets the database name for the referencing item.
    /// </summary>
    public string Database { get; set; }

    /// <summary>
    /// Parameterless constructor for deserialization; list properties start out null.
    /// </summary>
    public ReferencingItemInfo()
    {
    }
  }
}
