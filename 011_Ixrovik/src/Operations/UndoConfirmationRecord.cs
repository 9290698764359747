/*
 * Gathers what an undo or redo confirmation needs. That is the time from which later changes
 * count, the content item ids behind discarded changes, and the distinct authors of later
 * operations that made them. Made decides, for each change kind, whether an operation touched the
 * changed item or component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations
{
  public static class UndoConfirmationRecord
  {
    public static DateTime Since(EditOperation operation, bool undo)
    {
      // Undo counts from the operation's date. Redo counts from its undo date, or from its date
      // when that is missing.
      return undo ? operation.Date : operation.UndoDate ?? operation.Date;
    }

    public static IReadOnlyCollection<Guid> ContentItemIds(IEnumerable<DiscardedChange> changes)
    {
      // Ids that are not Guids, and Guid.Empty, are dropped. For example, ["x", g, g] gives [g].
      return changes
        .Select(change => Guid.TryParse(change.ComponentId, out var id) ? id : Guid.Empty)
        .Where(id => id != Guid.Empty)
        .Distinct()
        .ToList();
    }

    public static IReadOnlyList<Author> Authors(IEnumerable<EditOperation> later, IReadOnlyList<DiscardedChange> changes)
    {
      var result = new List<Author>();
      // Newest first, so each author keeps their latest matching change; names repeated ignoring
      // case are skipped.
      foreach (var operation in (later ?? Enumerable.Empty<EditOperation>())
        .Where(operation => operation != null)
        .OrderByDescending(operation => operation.Date))
      {
        if (changes.Any(change => Made(operation, change)))
        {
          var name = NameOf(operation);
          if (!string.IsNullOrWhiteSpace(name)
            && result.Any(author => string.Equals(author.User, name, StringComparison.OrdinalIgnoreCase)) == false)
          {
            // The title falls back to the type, then to "a change".
            result.Add(new Author(name, operation.Title ?? operation.Type ?? "a change", operation.Date));
          }
        }
      }

      return result;
    }

    public static bool Made(EditOperation operation, DiscardedChange change)
    {
      var id = change.ComponentId;
      switch (change.Kind)
      {
        case DiscardedChangeKind.ContentChanged:
          // A content change matches a field edit of that item, or any operation whose main item
          // id equals it.
          if (!Guid.TryParse(id, out var itemId))
          {
            return false;
          }

          return (operation is EditFieldOperation edit && edit.ItemId == itemId)
            || (Guid.TryParse(operation.MainItem?.Id, out var mainId) && mainId == itemId);

        case DiscardedChangeKind.SettingsChanged:
          return (operation is UpdateRenderingParametersOperation renderingParameters
              && CompositionRead.SameComponent(renderingParameters.ComponentId, id))
            || (operation is UpdateRenderingRulesOperation renderingRules && CompositionRead.SameComponent(renderingRules.ComponentId, id));

        // Other kinds match only moves: a MoveComponentsOperation listing the component, or a
        // "move" composition history with a step for it.
        default:
          if (operation is MoveComponentsOperation move && move.ComponentIds?.Any(moved =>
            CompositionRead.SameComponent(moved, id)) == true)
          {
            return true;
          }

          return operation.CompositionHistory?.Kind == "move"
            && operation.CompositionHistory.Steps?.Any(step => CompositionRead.SameComponent(step.Id, id)) == true;
      }
    }

    private static string NameOf(EditOperation operation)
    {
      var name = operation.User?.Name;
      if (string.IsNullOrWhiteSpace(name))
      {
        return null;
      }

      // Operations marked Ai are credited to the user's agent, so user X appears as "X's agent".
      return operation.User.Ai ? name + "'s agent" : name;
    }

    public sealed class Author
    {
      public Author(string user, string what, DateTime date)
      {
        User = user;
        What = what;
        Date = date;
      }

      public string User { get; }

      public string What { get; }

      public DateTime Date { get; }
    }
  }
}
