/*
 * Identifies one linking field by store, Guid id, language, version and field name, with an
 * IsMedia flag. All values are fixed when the object is built, and only code in this assembly can
 * build it.
 */
using System;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Reviews;

namespace Ixrovik.Ai;

public sealed class AgentLinkRow
{
  internal AgentLinkRow(string store, Guid id, string language, int version, string fieldName, bool isMedia)
  {
    Store = store;
    Id = id;
    Language = language;
    Version = version;
    FieldName = fieldName;
    IsMedia = isMedia;
  }

  /// <summary>The linking field's store.</summary>
  public string Store { get; }

  public Guid Id { get; }

  public string Language { get; }

  public int Version { get; }

  /// <summary>The linking field's name.</summary>
  public string FieldName { get; }

  public bool IsMedia { get; }
}
