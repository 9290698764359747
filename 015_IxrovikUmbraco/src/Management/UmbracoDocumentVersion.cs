namespace Ixrovik.Umbraco.Management;

/// <summary>
/// One recorded version of a document as the version list gives it: who saved it and when, and
/// whether it is the current draft or the current published version. User is null for a version
/// no user saved.
/// </summary>
public sealed record UmbracoDocumentVersion(
    Guid Id,
    UmbracoReference? Document,
    UmbracoReference? DocumentType,
    UmbracoReference? User,
    DateTimeOffset VersionDate,
    bool IsCurrentPublishedVersion,
    bool IsCurrentDraftVersion,
    bool PreventCleanup);
