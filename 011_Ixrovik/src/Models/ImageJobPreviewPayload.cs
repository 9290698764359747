#nullable disable
using System;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>
/// Shape of the <c>imageJobPreview</c> SignalR event, carrying one
/// generated image of a job. <see cref="JobKey"/>, <see cref="FieldId"/>,
/// <see cref="Item"/> and <see cref="Index"/> identify the job and image;
/// <see cref="Data"/> holds the image data and <see cref="MimeType"/> its
/// type.
/// </summary>
[PreserveNames]
public class ImageJobPreviewPayload
{
    public string JobKey { get; set; }
    public Guid FieldId { get; set; }
    public ItemDescriptor Item { get; set; }
    /// <summary>
    /// Index orders images within one job.
    /// </summary>
    public int Index { get; set; }
    public string MimeType { get; set; }
    /// <summary>
    /// Image data as a string, typed by MimeType.
    /// </summary>
    public string Data { get; set; }
}
