using Ixrovik.Content;

namespace Ixrovik.Media;

/// <summary>
/// One media upload's durable progress record, keyed by provider, store and item id: what is being uploaded,
/// the last committed boundary (<see cref="Phase"/>), and who it is uploaded for.
/// </summary>
public sealed class MediaUploadSagaState
{
    public string ProviderName { get; set; }
    public string Store { get; set; }
    public Guid ItemId { get; set; }

    /// <summary>The blob the upload writes; <see cref="Guid.Empty"/> where none is chosen yet.</summary>
    public Guid BlobId { get; set; }
    public Guid TemplateId { get; set; }
    public string AssetId { get; set; }
    public string Name { get; set; }
    public string Extension { get; set; }
    public string MimeType { get; set; }
    public long Size { get; set; }
    public string? AltText { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }

    /// <summary>Where the uploaded bytes wait until the upload completes.</summary>
    public string SpoolPath { get; set; }
    public MediaUploadSagaPhase Phase { get; set; }
    public string? UploadId { get; set; }
    public int? AssetVersion { get; set; }
    public bool IsReplace { get; set; }

    /// <summary>The blob a replace supersedes.</summary>
    public Guid? PreviousBlobId { get; set; }
    public bool ProcessingRequested { get; set; }
    public ActingSubjectKind SubjectKind { get; set; }
    public string? SubjectId { get; set; }
    public string? SubjectUserName { get; set; }
    public string? LastError { get; set; }
    public DateTime UpdatedUtc { get; set; }

    /// <summary>The subject the upload acts for.</summary>
    public ActingSubject Subject => new ActingSubject(SubjectKind, SubjectId, SubjectUserName);

    /// <summary>A copy that later changes to this record do not reach.</summary>
    public MediaUploadSagaState Clone() => (MediaUploadSagaState)MemberwiseClone();
}
