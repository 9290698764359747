using System;
using Ixrovik.Content;

namespace Ixrovik.Contentful;

/// <summary>
/// A restored root whose finish (publish or archive) was refused: the receipt of the restored
/// draft and the stage that was refused.
/// </summary>
public sealed class ContentfulRestoreFinishRefusedException : Exception
{
    public ContentfulRestoreFinishRefusedException(ContentConditionalWriteReceipt receipt, string stage, Exception innerException)
        : base($"The restored entry was kept as a draft; its {stage} step was refused.", innerException)
    {
        Receipt = receipt ?? throw new ArgumentNullException(nameof(receipt));
        Stage = stage;
    }

    public ContentConditionalWriteReceipt Receipt { get; }

    public string Stage { get; }
}
