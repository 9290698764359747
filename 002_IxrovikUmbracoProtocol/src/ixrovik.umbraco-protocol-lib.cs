/*
 * Defines the data-umb-* attribute names and kind strings used as a marker vocabulary, plus
 * immutable status records for a mount, an OIDC client and a journal. The records only carry data
 * for System.Text.Json. The OIDC record derives IsOk from State, and the journal record drops
 * chosen null fields when serialized.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Ixrovik.Umbraco.Protocol;

public static class IxrovikMarkerNames
{
    // --- marker vocabulary (data-umb-* attributes) -------
    public const string Vocabulary = "umbraco";
    /// <summary>
    /// Kind names that pair with the document, block and media attributes below.
    /// </summary>
    public const string DocumentKind = "document";
    public const string BlockKind = "block";
    public const string MediaKind = "media";
    public const string DocumentAttribute = "data-umb-document";
    public const string BlockAttribute = "data-umb-block";
    public const string MediaAttribute = "data-umb-media";
    public const string PropertyAttribute = "data-umb-property";
    public const string CultureAttribute = "data-umb-culture";
    public const string FallbackAttribute = "data-umb-fallback";
    public const string RichTextAttribute = "data-umb-richtext";
    public const string RefusedAttribute = "data-umb-refused";
    public const string ContentTypeAttribute = "data-umb-content-type";

    public const string InvariantCulture = "*";
    public const string Version = "0";

    // --- RichText block embed markers, keyed by the embedded block's udi:
    //   * standalone block -> <umb-rte-block data-content-id="<udi>">
    //   * inline block     -> <umb-rte-block-inline data-content-id="<udi>">
    public const string RichTextBlockKeyAttribute = "data-content-id";

    /// <summary>Editor tags that mark an embedded block in rich text.</summary>
    public static IReadOnlyList<string> RichTextBlockTags { get; } = ["umb-rte-block", "umb-rte-block-inline"];
}
/// <summary>A mount's availability state.</summary>
public sealed record IxrovikMountStatus(
    string State,
    IReadOnlyList<IxrovikOptionError> Errors,
    string IxrovikOrigin,
    string MountKey,
    string? StoreId);

/// <summary>
/// Every member after ClientId, State and Errors is nullable, so a status can be built with only
/// those three filled.
/// </summary>
public sealed record IxrovikOidcStatus(
    string ClientId,
    string State,
    IReadOnlyList<IxrovikOptionError> Errors,
    bool? Registered,
    string? Outcome,
    IReadOnlyList<string>? RedirectUris,
    string? RedirectUriSource,
    IReadOnlyList<string>? PostLogoutRedirectUris,
    string? Pkce,
    long? TimeOutSeconds,
    long? AccessTokenLifetimeSeconds,
    long? RefreshTokenLifetimeSeconds,
    bool? AllowConcurrentLogins)
{
    /// <summary>
    /// IsOk compares State to this value ordinally, so only the exact lowercase "ok" gives true;
    /// "OK" or " ok" give false.
    /// </summary>
    public const string StateOk = "ok";
    /// <summary>
    /// Keeps the derived IsOk out of written JSON, so the output carries State alone and IsOk is
    /// recomputed on read.
    /// </summary>
    [JsonIgnore]
    public bool IsOk => string.Equals(State, StateOk, StringComparison.Ordinal);
}

/// <summary>One errors[] entry.</summary>
public sealed record IxrovikOptionError(string Key, string Message);
/// <summary>
/// Reason, RetentionDays and Errors are left out of written JSON when null. RetentionDays and
/// Errors default to null, so callers may omit them.
/// </summary>
public sealed record IxrovikJournalStatus(
    bool Ok,
    string State,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Reason,
    string Form,
    string Database,
    IxrovikJournalSchema Schema,
    IxrovikOutboxStatus Outbox,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? RetentionDays = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<IxrovikOptionError>? Errors = null);
