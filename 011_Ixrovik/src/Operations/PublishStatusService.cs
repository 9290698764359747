/*
 * Reports, for each content reference, how each publish target compares with the item. Each store
 * is sent to its own publishing face when it has one, and to the injected editor otherwise. The
 * single-item overload turns a database name and item coordinates into a reference and runs the
 * batch path. The version grouping builds on that overload. Store lookups are cached by store id
 * for the length of a call, so each store is looked up once.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations
{
  public sealed class PublishStatusService : IPublishStatusService
  {
    private readonly Ixrovik.Content.IPublishEditor _editor;

    public PublishStatusService(Ixrovik.Content.IPublishEditor editor)
    {
      _editor = editor ?? throw new ArgumentNullException(nameof(editor));
    }

    public IReadOnlyList<PublishTargetComparison> GetTargetComparisons(string databaseName, Guid itemId, string languageName, int version = 0)
    {
      // An unknown database name or item gives an empty list, not an exception.
      var storeId = ContractPublishReads.StoreIdNamed(databaseName);
      if (storeId == null)
      {
        return Array.Empty<PublishTargetComparison>();
      }
      var reference = ContractPublishReads.ReferenceFor(storeId, itemId, languageName, version);
      if (reference == null)
      {
        return Array.Empty<PublishTargetComparison>();
      }

      var comparisons = GetTargetComparisons(new[] { reference });

      return comparisons != null && comparisons.TryGetValue(reference, out var result)
        ? result
        : Array.Empty<PublishTargetComparison>();
    }

    public IReadOnlyDictionary<ContentRef, IReadOnlyList<PublishTargetComparison>> GetTargetComparisons(IReadOnlyCollection<ContentRef> items)
    {
      // A null collection goes straight to the editor, and the editor decides the result.
      if (items == null)
      {
        return _editor.GetTargetComparisons(items);
      }

      Dictionary<ContentRef, IReadOnlyList<PublishTargetComparison>> results = null;
      List<ContentRef> fallback = null;
      var faces = new Dictionary<string, IContentPublishing>(StringComparer.Ordinal);
      var backends = new Dictionary<string, ContentBackend>(StringComparer.Ordinal);
      foreach (var item in items)
      {
        IContentPublishing face = null;
        // A null item skips the lookup and keeps a null face, so it joins the fallback list. Face
        // and backend are cached together, so backends[item.StoreId] below is always filled when
        // the face is non-null.
        if (item != null && !faces.TryGetValue(item.StoreId, out face))
        {
          face = ContractPublishRoute.FaceOf(item.StoreId, out var backend);
          faces[item.StoreId] = face;
          backends[item.StoreId] = backend;
        }

        if (face == null)
        {
          (fallback ??= new List<ContentRef>()).Add(item);
          continue;
        }

        (results ??= new Dictionary<ContentRef, IReadOnlyList<PublishTargetComparison>>())[item] = ContractPublishRoute.ComparisonsOf(backends[item.StoreId], face, item);
      }

      // When no item had a face, the editor answers the whole batch, including any null items.
      if (results == null)
      {
        return _editor.GetTargetComparisons(items);
      }

      // In a mixed batch, the editor's answers for fallback items are added to the routed results,
      // keyed by reference.
      if (fallback != null)
      {
        foreach (var pair in _editor.GetTargetComparisons(fallback))
        {
          results[pair.Key] = pair.Value;
        }
      }

      return results;
    }

    public Dictionary<int, List<string>> GetPublishedTargetsByVersion(string databaseName, Guid itemId, string languageName, int version = 0)
    {
      var result = new Dictionary<int, List<string>>();
      foreach (var comparison in GetTargetComparisons(databaseName, itemId, languageName, version))
      {
        // Targets with no published version are left out. For example, A and B at version 3 and C
        // unpublished give {3: [A, B]}.
        if (comparison.PublishedVersion is int publishedVersion)
        {
          if (!result.TryGetValue(publishedVersion, out var targets))
          {
            result[publishedVersion] = targets = new List<string>();
          }

          targets.Add(comparison.TargetKey);
        }
      }

      return result;
    }
  }
}
