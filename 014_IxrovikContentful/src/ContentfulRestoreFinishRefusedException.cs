using System;
using Ixrovik.Content;

namespace Ixrovik.Contentful;

/// <summary>
/// Receipt and Stage are get-only with no constructor setting them, so both stay default.
/// </summary>
public sealed class ContentfulRestoreFinishRefusedException : Exception
{
    public ContentConditionalWriteReceipt Receipt { get; }

    public string Stage { get; }
}
