using System;

namespace Ixrovik.Operations;

/// <summary>A later add that could not finish after the creation succeeded, naming exactly which
/// addressable versions exist.</summary>
public sealed class AddVersionCommittedException : Exception
{
    /// <summary>
    /// Both coordinates are required so a caller always knows which versions exist after a partial
    /// add.
    /// </summary>
    public AddVersionCommittedException(Content.ContentEditCoordinate sourceCoordinate,
        Content.ContentEditCoordinate createdCoordinate,
        Content.ContentItemDescriptor? createdItem, string reason, Exception? innerException = null)
        : base(reason, innerException)
    {
        // A null coordinate throws here instead of yielding an exception that names no version.
        SourceCoordinate = sourceCoordinate ?? throw new ArgumentNullException(nameof(sourceCoordinate));
        CreatedCoordinate = createdCoordinate ?? throw new ArgumentNullException(nameof(createdCoordinate));
        // May be null when the created item couldn't be read; the coordinate still identifies it.
        CreatedItem = createdItem;
    }

    /// <summary>The source version remained addressable after the preceding create succeeded.</summary>
    public Content.ContentEditCoordinate SourceCoordinate { get; }
    /// <summary>The coordinate the create produced.</summary>
    public Content.ContentEditCoordinate CreatedCoordinate { get; }
    /// <summary>The exact created item's descriptor, when readable.</summary>
    public Content.ContentItemDescriptor? CreatedItem { get; }
}

/// <summary>A later add whose outcome is unknown.</summary>
public sealed class AddVersionOutcomeUncertainException : Exception
{
    /// <summary>
    /// Carries no coordinates because whether anything was created is unknown.
    /// </summary>
    public AddVersionOutcomeUncertainException(string reason, Exception? innerException = null)
        : base(reason, innerException)
    {
    }
}
