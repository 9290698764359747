using Ixrovik.Settings.Cutover;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Ixrovik;

/// <summary>
/// HTTP request body for administered SQL-on-SQL cutover. The Source inventory and
/// every Candidate value are client-provided.
/// </summary>
public sealed class SettingsCutoverRequest
{
    /// <summary>
    /// Verb selects the cutover operation; the remaining fields apply only to the verbs that read
    /// them.
    /// </summary>
    public string Verb { get; set; }
    public string BreakGlass { get; set; }
    public SettingsWriterInventory Inventory { get; set; }
    public List<SettingsImportCandidate> Candidates { get; set; }
    public string Area { get; set; }
    public Guid Id { get; set; }
    /// <summary>
    /// Nullable, so an absent decision can be told apart from the enum's default value.
    /// </summary>
    public SettingsImportDecision? Decision { get; set; }
    public bool Complete { get; set; }
    public bool Strict { get; set; }
    /// <summary>
    /// Defaults to 30 seconds when the client leaves it out of the body.
    /// </summary>
    public int SettleSeconds { get; set; } = 30;
    public string FinalizeConfirmation { get; set; }
}
