using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Serialization;
using Newtonsoft.Json;

namespace Ixrovik.Operations
{
  /// <summary>
  /// Converts one or more components into an instance of a chosen type: sources
  /// are replaced by a target whose fields are filled from the mappings, and
  /// nested children are moved, removed or converted as their actions say.
  /// When <c>Mode</c> is <c>merge</c>, the sources become a single conversion.
  /// </summary>
  public class ConvertComponentOperation : EditOperation
  {
    public const string ModeEach = "each";

    public const string ModeMerge = "merge";

    /// <summary>"each" converts sources individually; "merge" turns them into one target.</summary>
    public string Mode { get; set; } = ModeEach;

    /// <summary>Languages the conversion applies to.</summary>
    public List<string> Languages { get; set; }
    public List<ConversionItem> Conversions { get; set; }

    /// <summary>Optional additional instructions available to the server-side helper.</summary>
    public List<string> Instructions { get; set; }

    /// <summary>Server-side helper choice. Absent means no helper is needed.</summary>
    public Guid? ModelId { get; set; }

    /// <summary>The conversion as plain data, replayed on undo: create, move, delete.</summary>
    public List<ConversionJournalEntry> Journal { get; set; }

    /// <summary>Page version before this operation.</summary>
    public string PageRevision { get; set; }


    /// <summary>Fresh item ids so undo can delete them again.</summary>
    public List<string> CreatedItemIds { get; set; }

    /// <summary>Warnings reported for this operation.</summary>
    public List<string> Warnings { get; set; }

    /// <summary>
    /// Whether this operation, not yet journaled, must generate or rewrite field
    /// values. Every mapping of every nested child participates.
    /// </summary>
    [DbIgnore]
    public override bool IsLongRunning
    {
      // Once a journal exists the work has been recorded, so replaying it is never long running.
      get
      {
        if (Journal == null)
          return Conversions != null && Conversions.Any(c => c.RequiresRewriteGeneration());
        return false;
      }
    }

    /// <summary>
    /// Depth-first walk of every conversion including those nested beneath a
    /// child action.
    /// </summary>
    public IEnumerable<ConversionItem> AllConversions()
    {
      // A null Conversions list yields nothing rather than throwing.
      foreach (ConversionItem root in Conversions ?? new List<ConversionItem>())
        foreach (ConversionItem conversion in root.SelfAndNested())
          yield return conversion;
    }
  }

  /// <summary>One target component and the mappings that seed its content.</summary>
  public class ConversionItem
  {
    /// <summary>Navigator key for this conversion.</summary>
    public string Key { get; set; }

    /// <summary>Sources addressed by their component ids.</summary>
    public List<string> SourceComponentIds { get; set; }

    /// <summary>
    /// Source whose settings the target inherits; <c>null</c> falls back to the
    /// first source.
    /// </summary>
    public string AnchorComponentId { get; set; }

    /// <summary>Placeholder the target is placed into; <c>null</c> keeps the sources' own.</summary>
    public string TargetPlaceholder { get; set; }

    /// <summary>The chosen target type.</summary>
    public Guid TargetTypeId { get; set; }
    public string TargetTypeName { get; set; }
    public List<ConversionFieldMapping> FieldMappings { get; set; }

    /// <summary>
    /// What to do with each nested child of the sources.
    /// </summary>
    public List<ConversionChildAction> ChildActions { get; set; }

    /// <summary>Fresh target id.</summary>
    public string NewComponentId { get; set; }
    public string NewComponentName { get; set; }

    /// <summary>
    /// Values written at execute, service by service, field by field, recorded
    /// so undo and replay use the exact value the target holds.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> WrittenValues { get; set; }

    /// <summary>Anchor source id, falling back to the first source.</summary>
    public string EffectiveAnchorId => string.IsNullOrWhiteSpace(AnchorComponentId)
      ? SourceComponentIds?.FirstOrDefault()
      : AnchorComponentId;

    /// <summary>
    /// Whether this conversion must ask its helper for replacement values.
    /// Present written values mean the work is already done.
    /// </summary>
    public bool RequiresRewriteGeneration()
    {
      // Recorded values mean generation already ran; nested children are then not checked either,
      // even if they hold no values.
      if (WrittenValues != null)
        return false;
      if (FieldMappings != null && FieldMappings.Any(m
        => string.Equals(m.Mode, ConversionFieldMapping.ModeRewrite, StringComparison.OrdinalIgnoreCase)
        || string.Equals(m.Mode, ConversionFieldMapping.ModeGenerate, StringComparison.OrdinalIgnoreCase)))
      {
        return true;
      }
      // Recursive: one nested child that needs rewrite or generate makes the whole tree need it.
      return ChildActions != null && ChildActions.Any(a => a.Conversion?.RequiresRewriteGeneration() == true);
    }

    /// <summary>
    /// This conversion and every one nested beneath its child actions, parents
    /// before their children.
    /// </summary>
    public IEnumerable<ConversionItem> SelfAndNested()
    {
      // Parents come before their children, so a target exists before anything nested beneath it
      // is processed.
      yield return this;
      foreach (ConversionChildAction action in ChildActions ?? new List<ConversionChildAction>())
      {
        // Actions with no nested conversion, such as move or remove, add nothing to the walk.
        if (action?.Conversion == null)
          continue;
        foreach (ConversionItem nested in action.Conversion.SelfAndNested())
          yield return nested;
      }
    }

    /// <summary>Whether the sources' own rendering parameters transfer to the target.</summary>
    public bool CopyRenderingParameters { get; set; } = true;

    /// <summary>
    /// Whether the target inherits the personalization the sources were
    /// rendered with.
    /// </summary>
    public bool CarryOverPersonalization { get; set; } = true;
  }

  /// <summary>One target field's source — another component's field, or a literal typed on the form.</summary>
  public class ConversionFieldMapping
  {
    /// <summary>Copy the source value.</summary>
    public const string ModeCopy = "copy";
    /// <summary>Use the source field as input to a target field converter.</summary>
    public const string ModeConvert = "convert";
    /// <summary>Have the server-side helper rewrite and emit a complete new target value.</summary>
    public const string ModeRewrite = "rewrite";
    /// <summary>Have the helper generate a target value from the instruction (and optional source).</summary>
    public const string ModeGenerate = "generate";
    /// <summary>Emit the field's empty value.</summary>
    public const string ModeEmpty = "empty";

    public Guid TargetFieldId { get; set; }

    /// <summary>Source component id and its field.</summary>
    public string SourceComponentId { get; set; }
    public Guid? SourceFieldId { get; set; }

    /// <summary>How the target value is produced; one of the mode constants.</summary>
    public string Mode { get; set; } = ModeCopy;

    /// <summary>Helper guidance, never authored content.</summary>
    public string Instruction { get; set; }

    /// <summary>Server-computed value for immediate display.</summary>
    public string PreviewValue { get; set; }

    /// <summary>Server-computed values by language.</summary>
    public Dictionary<string, string> PreviewValues { get; set; }
  }

  /// <summary>What conversion does with one child of a source, per the options form.</summary>
  public class ConversionChildAction
  {
    public const string ActionMove = "move";

    public const string ActionRemove = "remove";

    /// <summary>Convert the child to the target type and continue beneath it.</summary>
    public const string ActionConvert = "convert";

    public string ComponentId { get; set; }
    public string TargetPlaceholder { get; set; }

    /// <summary>The resolved child option, carrying its own type, field mappings and nested actions.</summary>
    public ConversionItem Conversion { get; set; }

    /// <summary>One of the action constants.</summary>
    public string Action { get; set; } = ActionMove;
  }

  /// <summary>
  /// One effect of a convert operation in plain data, recorded while executing
  /// so undo replays the inverse.
  /// </summary>
  public class ConversionJournalEntry
  {
    public const string KindCreated = "created";

    public const string KindMoved = "moved";

    public const string KindDeleted = "deleted";

    public const string KindComments = "comments";

    public const string KindRules = "rules";

    /// <summary>
    /// A layout-only rename: undo restores the prior name.
    /// </summary>
    public const string KindRenamed = "renamed";

    /// <summary>
    /// An effect that was only partly applied.
    /// </summary>
    public const string KindPartial = "partial";

    public string Kind { get; set; }

    /// <summary>
    /// Language and <see cref="Version"/> the entry was recorded at.
    /// </summary>
    public string Language { get; set; }
    /// <summary>
    /// Undo matches entries by language and version, so an entry only applies to the version it was
    /// recorded at.
    /// </summary>
    public int Version { get; set; }

    /// <summary>Component id, or for comments entries the source component whose comments moved.</summary>
    public string ComponentId { get; set; }

    /// <summary>Placeholder key portion before (move only).</summary>
    public string PreviousPosition { get; set; }

    public bool LayoutOnly { get; set; }
    public string PreviousName { get; set; }

    /// <summary>
    /// Full descriptor of a source, captured before deletion.
    /// </summary>
    public RestoreComponentData RestoreData { get; set; }
    public ContractHistoryEnvelope CompositionReceipt { get; set; }

    /// <summary>
    /// Page revision after the recorded composition.
    /// </summary>
    public string PageRevision { get; set; }

    /// <summary>
    /// Last known page revision before the recorded composition.
    /// </summary>
    public string PageRevisionBefore { get; set; }

    /// <summary>
    /// Composition state captured for redo; null until something has been undone.
    /// </summary>
    public CompositionHistory CompositionNote { get; set; }

    /// <summary>Every comment anchor the source carried.</summary>
    public List<ConversionCommentAnchor> Comments { get; set; }

  }

  /// <summary>
  /// One comment anchor's addressing before and after a conversion, so undo
  /// can relocate the anchor back and redo move it forward again.
  /// </summary>
  public class ConversionCommentAnchor
  {
    public const string TableComments = "comments";

    public const string TableSuggestedEdits = "suggested-edits";

    public const string TableCommentTags = "comment-tags";

    public string Table { get; set; }
    public Guid Id { get; set; }
    public Guid OldItemId { get; set; }
    public Guid? OldFieldId { get; set; }
    public int? OldRangeStart { get; set; }
    public int? OldRangeEnd { get; set; }
    public Guid NewItemId { get; set; }
    public Guid? NewFieldId { get; set; }
    public int? NewRangeStart { get; set; }
    public int? NewRangeEnd { get; set; }
    public string OldTargetKind { get; set; }
    public string NewTargetKind { get; set; }
    public int? OldTargetVersion { get; set; }
    public int? NewTargetVersion { get; set; }
  }
}
