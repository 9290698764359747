#nullable disable
namespace Ixrovik.Models;

/// <summary>
/// Response for <c>GridReview/Start</c>.
/// </summary>
[PreserveNames]
public class ReviewIdResponse
{
    /// <summary>
    /// The id of the review that was started.
    /// </summary>
    public string ReviewId { get; set; }
}
