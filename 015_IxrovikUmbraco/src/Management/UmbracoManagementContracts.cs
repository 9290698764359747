/*
 * Immutable positional records that carry property values, variant names and settings for updating
 * documents and media, creating media, matching media types to files and configuring uploads.
 */
using Ixrovik.Integrations.Kit;
using Ixrovik.Preview;
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixrovik.Umbraco.Management;

/// <summary>
/// Only Alias is required; Culture, Segment and Value are nullable, so a write can target the
/// invariant value or clear it.
/// </summary>
public sealed record UmbracoValueWrite(string Alias, string? Culture, string? Segment, JsonNode? Value);

public sealed record UmbracoDocumentUpdate(UmbracoReference Template, IReadOnlyList<UmbracoVariantName> Variants, IReadOnlyList<UmbracoValueWrite> Values);

public sealed record UmbracoMediaUpdate(IReadOnlyList<UmbracoVariantName> Variants, IReadOnlyList<UmbracoValueWrite> Values);

public sealed record UmbracoMediaTypeForFile(Guid Id, string Name, string Icon, bool MatchedFileExtension);

/// <summary>
/// MaxFileSize is nullable, so having no limit stays distinct from a limit of zero.
/// </summary>
public sealed record UmbracoTemporaryFileConfiguration(
    IReadOnlyList<string> ImageFileTypes,
    IReadOnlyList<string> DisallowedUploadedFilesExtensions,
    IReadOnlyList<string> AllowedUploadedFileExtensions,
    long? MaxFileSize);

/// <summary>
/// Id and ParentId are optional, but MediaTypeId must always be supplied.
/// </summary>
public sealed record UmbracoMediaCreate(Guid? Id, Guid? ParentId, Guid MediaTypeId, IReadOnlyList<UmbracoVariantName> Variants, IReadOnlyList<UmbracoValueWrite> Values);
