/*
 * Returns the job key, which ImageJobPreviewPayload also carries, with status and message strings.
 */
#nullable disable
namespace Ixrovik.Models;

/// <summary>Returned by <c>/api/sitecore/ImageRefinement/StartImageJob</c>.</summary>
[PreserveNames]
public class StartImageJobResponse
{
    public string JobKey { get; set; }
    public string Status { get; set; }
    public string Message { get; set; }
}
