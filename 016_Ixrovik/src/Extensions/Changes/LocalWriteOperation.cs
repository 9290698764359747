namespace Ixrovik.Extensions.Changes;

/// <summary>
/// The fact that forms a delivery when a local save produces change. Staging is the CMS edit
/// session's own business; this extension's job is to name the write and say whether it reached the
/// delivery facts, because a side-effect signal with no intent fact cannot be distinguished from an
/// ordinary editor save and must never be mistaken for one.
/// </summary>
public sealed class LocalWriteOperation
{
    public LocalWriteOperation(
        Guid operationId,
        string storeId,
        string resourceKind,
        string nativeId,
        RevisionIdentity baseRevision,
        string? actorNativeId,
        bool journalled)
    {
        // Unlike InboundChange, blank strings are allowed here; only nulls are refused.
        OperationId = operationId;
        StoreId = storeId ?? throw new ArgumentNullException(nameof(storeId));
        ResourceKind = resourceKind ?? throw new ArgumentNullException(nameof(resourceKind));
        NativeId = nativeId ?? throw new ArgumentNullException(nameof(nativeId));
        BaseRevision = baseRevision ?? throw new ArgumentNullException(nameof(baseRevision));
        ActorNativeId = actorNativeId;
        Journalled = journalled;
    }

    public Guid OperationId { get; }

    public string StoreId { get; }

    public string ResourceKind { get; }

    public string NativeId { get; }

    public RevisionIdentity BaseRevision { get; }

    public string? ActorNativeId { get; }

    /// <summary>
    /// False for the dev and test path that binds with no journal, which must say so.
    /// </summary>
    public bool Journalled { get; }
}

/// <summary>One property edit a save produced, in the shape the delivery intent carries.</summary>
public sealed class LocalWriteDelta
{
    public LocalWriteDelta(string locale, string fieldId, string? before, string? after)
    {
        // A null locale becomes empty, so an edit with no locale still carries a string; the field
        // id is always required.
        Locale = locale ?? string.Empty;
        FieldId = fieldId ?? throw new ArgumentNullException(nameof(fieldId));
        Before = before;
        After = after;
    }

    public string Locale { get; }

    public string FieldId { get; }

    public string? Before { get; }

    public string? After { get; }
}
