/*
 * Declares a media editor with async upload and replace calls that return receipts, plus
 * synchronous stream and info reads by database name and item id. MediaCapabilities is a flags
 * set, for example Upload | DeleteItem = 5, while MediaOperation names a single action.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Content;

public interface IMediaEditor
{
    Task<MediaItemReceipt> UploadMediaAsync(MediaUploadRequest request, CancellationToken ct = default);
    Task<MediaItemReceipt> ReplaceMediaBinaryAsync(MediaReplaceRequest request, CancellationToken ct = default);
    Stream OpenMediaStream(string databaseName, Guid itemId);
    MediaInfo GetMediaInfo(string databaseName, Guid itemId);
}

[Flags]
public enum MediaCapabilities
{
    None = 0,
    Upload = 1,
    Replace = 2,
    DeleteItem = 4
}

public enum MediaOperation
{
    Upload,
    Replace,
    DeleteItem
}

public enum MediaRemoteOutcome
{
    NoRemoteEffect,
    RemoteStateKnown,
    OutcomeUnknown
}
