/*
 * Defines the response bodies for item version history: a paged list of entries, the field values
 * of one version, the list of stores, the result of offering a version, and restore outcomes. Each
 * is a sealed PreserveNames property bag with no logic. A refusal travels as a nested reason and
 * message. UnpairedCompositionResponse ties a kind and an optional reason to a
 * ContentEditCoordinate.
 */
using Ixrovik.Content;

namespace Ixrovik.Models;

[PreserveNames]
public sealed class UnpairedCompositionResponse
{
    /// <summary>
    /// default! only silences the nullable warning. The coordinate stays null until something
    /// assigns it.
    /// </summary>
    public ContentEditCoordinate Coordinate { get; set; } = default!;
    public string Kind { get; set; }
    public string? UnpairedReason { get; set; }
}

[PreserveNames]
public sealed class VersionHistoryEntryResponse
{
    public string VersionId { get; set; }
    public string SavedAt { get; set; }
    public string? SavedBy { get; set; }
    public bool IsCurrentDraft { get; set; }
    public bool IsCurrentPublished { get; set; }
    public bool? KeptWhenReplaced { get; set; }
}

[PreserveNames]
public sealed class VersionHistoryFieldResponse
{
    public string FieldId { get; set; }
    public string Name { get; set; }
    public string? Value { get; set; }
    public bool? SharedByLanguages { get; set; }
}

[PreserveNames]
public sealed class VersionHistoryListResponse
{
    public bool Offered { get; set; }
    /// <summary>
    /// Total is a long, while Page and PageSize are ints.
    /// </summary>
    public long Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// Has no initializer, so Entries stays null until set.
    /// </summary>
    public VersionHistoryEntryResponse[] Entries { get; set; }
}

[PreserveNames]
public sealed class VersionHistoryOfferResponse
{
    public bool Offered { get; set; }
    public string? VersionId { get; set; }
    public VersionHistoryRefusalResponse? Refusal { get; set; }
}

[PreserveNames]
public sealed class VersionHistoryRefusalResponse
{
    public string Reason { get; set; }
    public string Message { get; set; }
}

[PreserveNames]
public sealed class VersionHistoryStoresResponse
{
    public string[] Stores { get; set; }
}

[PreserveNames]
public sealed class VersionHistoryValuesResponse
{
    public bool Offered { get; set; }
    public string VersionId { get; set; }
    public string ItemName { get; set; }
    public VersionHistoryFieldResponse[] Fields { get; set; }
}

[PreserveNames]
public sealed class VersionRestoredResponse
{
    public string Outcome { get; set; }
    public string Revision { get; set; }
    public string[] Warnings { get; set; }
    public bool HistoryRecorded { get; set; }
}

[PreserveNames]
public sealed class VersionRestoreMessageResponse
{
    public string Outcome { get; set; }
    public string Message { get; set; }
}
