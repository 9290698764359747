/*
 * Immutable records describing one browse entry: identity, path and type, last update time,
 * optional file metadata, and optional thumbnail, preview and download address strings.
 */
namespace Ixrovik.Server;

internal sealed record BrowseEntryDto(
    string Id, string Name, string Path,
    string TypeId, string TypeName,
    DateTimeOffset? Updated,
    BrowseEntryFileDto? File = null,
    string? Thumbnail = null, string? PlaceNote = null,
    string? Publication = null, string? Preview = null, string? Download = null);

internal sealed record BrowseMediaAddresses(string Thumbnail, string Preview, string Download);

internal sealed record BrowseEntryFileDto(
    string FileName, string MimeType,
    long? Size, int? Width, int? Height);
