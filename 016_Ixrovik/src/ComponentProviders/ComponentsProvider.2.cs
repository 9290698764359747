/*
 * Holds three types for editing component layouts: a layout snapshot paired with its components, a
 * target slot for putting a component back, and the outcome of a layout write. The first two
 * reject bad input in their constructors. The write result stores what it is given and only fills
 * in defaults.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Content;

namespace Ixrovik.ComponentProviders;

public sealed class EditableComponentLayout
{
    public EditableComponentLayout(
        Ixrovik.Content.Layout.ContentEditableLayoutSnapshot snapshot,
        IReadOnlyList<ComponentData> components)
    {
        Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        Components = components ?? throw new ArgumentNullException(nameof(components));
    }

    public Ixrovik.Content.Layout.ContentEditableLayoutSnapshot Snapshot { get; }

    public IReadOnlyList<ComponentData> Components { get; }
}

public sealed class ComponentPutBack
{
    /// <summary>
    /// Id and placeholder must contain non-whitespace text, and index must be zero or more. Index 0
    /// is the first slot, and no upper bound is checked here.
    /// </summary>
    public ComponentPutBack(string id, string placeholder, int index)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("A component id is required.", nameof(id));
        }

        if (string.IsNullOrWhiteSpace(placeholder))
        {
            throw new ArgumentException("A placeholder is required.", nameof(placeholder));
        }

        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        Id = id;
        Placeholder = placeholder;
        Index = index;
    }

    public string Id { get; }

    public string Placeholder { get; }

    public int Index { get; }
}

public sealed class ComponentLayoutWriteResult
{
    /// <summary>
    /// A single shared empty dictionary is used when no revisions are passed, so ContentRevisions
    /// is never null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoContentRevisions =
        new Dictionary<string, string>();

    /// <summary>
    /// No argument is null-checked: receipt, before, after and payload may be null, and
    /// PreviousPlaceholderIndex defaults to 0.
    /// </summary>
    public ComponentLayoutWriteResult(
        Ixrovik.Content.ContentConditionalWriteReceipt receipt,
        Ixrovik.Content.Layout.Model.LayoutKind kind,
        ComponentData before,
        ComponentData after,
        string previousLayoutPayload,
        int previousPlaceholderIndex = 0,
        IReadOnlyDictionary<string, string> contentRevisions = null)
    {
        Receipt = receipt;
        Kind = kind;
        Before = before;
        After = after;
        PreviousLayoutPayload = previousLayoutPayload;
        PreviousPlaceholderIndex = previousPlaceholderIndex;
        ContentRevisions = contentRevisions ?? NoContentRevisions;
    }

    public Ixrovik.Content.ContentConditionalWriteReceipt Receipt { get; }

    public Ixrovik.Content.Layout.Model.LayoutKind Kind { get; }

    public ComponentData Before { get; }

    public ComponentData After { get; }

    public string PreviousLayoutPayload { get; }

    public int PreviousPlaceholderIndex { get; }

    public IReadOnlyDictionary<string, string> ContentRevisions { get; }
}
