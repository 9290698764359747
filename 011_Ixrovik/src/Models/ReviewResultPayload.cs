#nullable disable
namespace Ixrovik.Models;

/// <summary>
/// Payload of the <c>reviewResult</c> SignalR event: the review id and
/// the counts of assignments created and updated.
/// </summary>
[PreserveNames]
public class ReviewResultPayload
{
    public string ReviewId { get; set; }
    /// <summary>
    /// Counts of the assignments the review created and updated.
    /// </summary>
    public int AssignmentsCreated { get; set; }
    public int AssignmentsUpdated { get; set; }
}
