#nullable disable
namespace Ixrovik.Models;

/// <summary>
/// Shape returned by <c>GetIndexStatus</c>: the index, import, centroids,
/// collection and queue status objects.
/// </summary>
[PreserveNames]
public class IndexStatusResponse
{
    /// <summary>
    /// Each status is untyped, so the serializer writes its runtime shape as it stands.
    /// </summary>
    public object IndexStatus { get; set; }
    public object ImportStatus { get; set; }
    public object CentroidsStatus { get; set; }
    public object CollectionStatus { get; set; }
    public object QueueStatus { get; set; }
}
