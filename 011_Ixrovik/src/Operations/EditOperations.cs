namespace Ixrovik.Operations;

/// <summary>
/// Identifies what a promoted operation body addresses by identity.
/// </summary>
public interface IPromoteItemId
{
    /// <summary>The target item, nil when unnamed.</summary>
    Guid ItemId { get; set; }
}

/// <summary>
/// The rendering-scoped counterpart of <see cref="IPromoteItemId"/>.
/// </summary>
public interface IPromoteFieldId
{
    /// <summary>The reached datasource field, nil when unnamed.</summary>
    Guid FieldId { get; set; }
}

/// <summary>
/// The steps a session's own change sets left on its history.
/// </summary>
public interface IOwnStepHistory
{
    /// <summary>The session's own forward history.</summary>
    IReadOnlyList<HistoryOwnStep> OwnStepsOf(Guid session);
}
