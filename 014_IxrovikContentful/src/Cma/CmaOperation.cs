/*
 * Enumerates the operations a CMA call can perform; a token selector receives one of these with
 * the acting subject when picking a credential.
 */
namespace Ixrovik.Contentful.Cma;

/// <summary>The operation a CMA call performs.</summary>
public enum CmaOperation
{
    EntryRead,
    EntryWrite,
    EntryDelete,
    EntryPublish,
    EntryArchive,
    AssetUpload,
    AssetRead,
    AssetPublish,
    AssetArchive,
    AssetDelete,
    EntrySchedule,
    CommentRead,
    CommentWrite,
    AssetWrite,
    TagRead,
    TagWrite,
}
