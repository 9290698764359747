#nullable disable
using System.Collections.Generic;

namespace Ixrovik.Models;

/// <summary>
/// Payload of the <c>indexRebuildStatus</c> SignalR event. The
/// <see cref="Phase"/> discriminator tells which kind of report it is.
/// </summary>
[PreserveNames]
public class IndexRebuildStatusPayload
{
    /// <summary>
    /// Phase tells which of the nullable counters below apply; the others stay null.
    /// </summary>
    public string Phase { get; set; }
    public bool IsActive { get; set; }
    public string Status { get; set; }
    public int? ItemsProcessed { get; set; }
    public int? LanguageVersionsProcessed { get; set; }
    public int? BatchesUploaded { get; set; }
    public int? SuccessCount { get; set; }
    public int? ErrorCount { get; set; }
    /// <summary>
    /// May be null when no errors are reported.
    /// </summary>
    public List<string> RecentErrors { get; set; }
    public string CurrentItem { get; set; }
    public int? CurrentBatch { get; set; }
    public int? TotalBatches { get; set; }
    /// <summary>
    /// Count of queued items, when the phase reports it.
    /// </summary>
    public int? PendingCount { get; set; }
    public string SubPhase { get; set; }
}
