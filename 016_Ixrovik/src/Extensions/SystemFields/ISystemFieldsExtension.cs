using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.SystemFields;

/// <summary>Reports item-scoped system-field facts — owned by the native Sitecore behaviour.</summary>
public interface ISystemFieldsExtension : IContentExtension
{
    /// <summary>
    /// Lists the system-field values held on one item.
    /// </summary>
    IReadOnlyList<SystemFieldValue> SystemFieldsOf(ContentRef reference);
    /// <summary>
    /// Returns null when the field id has no schema.
    /// </summary>
    ContentTypeFieldView? SchemaOf(Guid fieldId);
    /// <summary>
    /// Fields without a special role report None.
    /// </summary>
    SystemFieldRole RoleOf(Guid fieldId);
}

/// <summary>Saves a declared item system field.</summary>
public interface ISystemFieldSaveExtension : IContentExtension
{
    /// <summary>
    /// Only fields in this set are accepted by SaveSystemFieldAsync.
    /// </summary>
    IReadOnlyCollection<Guid> SaveableFields { get; }
    /// <summary>
    /// Returns null when the field is writable, otherwise the reason it is read-only.
    /// </summary>
    string? ReadOnlyReasonOf(Guid fieldId);
    SystemFieldValue? SystemFieldOf(ContentRef reference, Guid fieldId);
    /// <summary>
    /// The save is conditional on the expected revision token.
    /// </summary>
    Task<MutationOutcome> SaveSystemFieldAsync(ContentRef reference, Guid fieldId, string? nativeValue, RevisionToken expected, CancellationToken cancellationToken = default);
}

/// <summary>A system field's semantic role.</summary>
public enum SystemFieldRole
{
    /// <summary>
    /// The field has no special system role.
    /// </summary>
    None,
    /// <summary>
    /// The field holds the save stamp.
    /// </summary>
    SaveStamp,
    /// <summary>
    /// The field holds the sort order.
    /// </summary>
    SortOrder,
}
