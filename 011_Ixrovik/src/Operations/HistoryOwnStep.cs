using System;
using System.Collections.Generic;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations
{
  /// <summary>
  /// Your Edits's own entry: one accepted fenced revision move of its owner, with the
  /// opaque revisions at both ends. Your Edits never holds another person's values;
  /// nothing here may ever become body material. Stored as a property of the row rather
  /// than a separate row type, so no row ever hides from Recent History, and read
  /// defensively because rows that predate it carry none.
  /// </summary>
  public sealed class HistoryOwnStep
  {
    /// <summary>
    /// Caps steps kept per row; older steps are dropped first.
    /// </summary>
    public const int PerRow = 32;

    public HistoryOwnStep()
    {
    }

    public HistoryOwnStep(ContentRef owner, RevisionToken before, RevisionToken after, Guid session, DateTime atUtc)
    {
      if (owner == null)
      {
        throw new ArgumentNullException(nameof(owner));
      }
      StoreId = owner.StoreId;
      ItemId = owner.ItemId;
      Locale = owner.Locale;
      // Only the token values are stored; a null token throws.
      Before = (before ?? throw new ArgumentNullException(nameof(before))).Value;
      After = (after ?? throw new ArgumentNullException(nameof(after))).Value;
      Session = session;
      AtUtc = atUtc;
    }

    public string StoreId { get; set; }

    public Guid ItemId { get; set; }

    public string Locale { get; set; }

    public string Before { get; set; }

    public string After { get; set; }

    public Guid Session { get; set; }

    public DateTime AtUtc { get; set; }

    /// <summary>
    /// Records this mover's accepted hop onto the row its edit was proposed as.
    /// </summary>
    public static void Keep(EditOperation row, HistoryOwnStep step)
    {
      if (row == null || step == null)
      {
        return;
      }
      // Merging deduplicates, so keeping the same step twice changes nothing.
      row.OwnSteps = Merge(row.OwnSteps, new[] { step });
    }

    /// <summary>
    /// Kept steps come before added ones and duplicates keep their first position. Past 32 the
    /// oldest are trimmed. Example: 30 kept and 5 new leaves 32, with the first 3 removed. An empty
    /// result is returned as null, not as an empty list.
    /// </summary>
    public static List<HistoryOwnStep> Merge(IReadOnlyList<HistoryOwnStep> kept, IReadOnlyList<HistoryOwnStep> added)
    {
      var result = new List<HistoryOwnStep>();
      foreach (var step in kept ?? Array.Empty<HistoryOwnStep>())
      {
        if (step != null && !result.Exists(other => other.SameAs(step)))
        {
          result.Add(step);
        }
      }
      foreach (var step in added ?? Array.Empty<HistoryOwnStep>())
      {
        if (step != null && !result.Exists(other => other.SameAs(step)))
        {
          result.Add(step);
        }
      }
      if (result.Count > PerRow)
      {
        result.RemoveRange(0, result.Count - PerRow);
      }
      return result.Count == 0 ? null : result;
    }

    private bool SameAs(HistoryOwnStep other)
    {
      // Locale compares case-insensitively here, unlike store and revisions, which compare
      // ordinally.
      return Session == other.Session
        && ItemId == other.ItemId
        && string.Equals(StoreId, other.StoreId, StringComparison.Ordinal)
        && string.Equals(Locale, other.Locale, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Before, other.Before, StringComparison.Ordinal)
        && string.Equals(After, other.After, StringComparison.Ordinal);
    }
  }
}
