using System.Globalization;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;

namespace Ixrovik.Contentful.Contracts;

/// <summary>This backend's answer to "give me one entry as a whole, in a shape the content contract
/// means the same thing under every store".</summary>
/// <remarks>
/// <para>Contentful keeps no archive of an entry's own root, so <see cref="ArchiveRootAsync"/>
/// refuses with <see cref="ArchiveRootUnsupportedReason"/>.</para>
/// <para><b>The scope each cell carries:</b> a non-localized field's cell goes to the space's default
/// locale; a localized field's cells each go to the locale they name. A cell in a locale the space
/// does not declare, or a non-localized field's cell outside the default locale, is a <i>refusal</i>,
/// never a value silently filed under the default code.</para>
/// </remarks>
public sealed class ContentfulContentExport : IContentExport
{
    // The cma-* calls this export makes carry an actor too.
    private IContentfulMountAttribution? _attribution;
    private readonly IContentfulPilotEntries _entries;
    private readonly ICmaGateway _gateway;
    private readonly IContentAccess _access;

    /// <summary>The one reason Contentful cannot archive an entry, as its own sentence (for the
    /// acceptance belt's exact-text assertion).</summary>
    internal const string ArchiveRootUnsupportedReason =
        "Contentful keeps no own-root archive of an entry: its delete archives nothing below an "
        + "entry and restores an entry as a draft from its own receipt. Nothing was read.";

    /// <summary>A constructor.</summary>
    /// <param name="entries">The one-root view the export reads through and keeps to.</param>
    /// <param name="gateway">The management-API gateway the entry's stored values and sys data are
    /// read from.</param>
    /// <param name="access">The subject model's verdict, so a subject that may not read does not get
    /// so much as confirmation the entry exists.</param>
    /// <param name="attribution">The Actor the export's management reads carry.</param>
    public ContentfulContentExport(IContentfulPilotEntries entries, ICmaGateway gateway,
                                   IContentAccess access,
                                   IContentfulMountAttribution? attribution = null)
    {
        _attribution = attribution;
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _access = access ?? throw new ArgumentNullException(nameof(access));
    }

    /// <inheritdoc/>
    public Task<ContentRootBackup> ArchiveRootAsync(ContentRef reference, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        throw new ContentWriteUnavailableException(ArchiveRootUnsupportedReason);
    }

    /// <inheritdoc/>
    public async Task<ContentExportItem?> ExportAsync(ContentRef reference, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // A reference to another store is not this export's to answer, so it reads as absent
        // rather than throwing.
        if (!StringComparer.Ordinal.Equals(reference.StoreId, _entries.StoreId)) return null;
        var entry = await _entries.FindAsync(reference.ItemId, cancellationToken).ConfigureAwait(false);
        if (entry is null) return null;
        // Access is checked after the lookup but answers the same null as a missing entry, so a
        // subject that may not read cannot tell the two apart.
        if (!_access.MayRead(reference, null)) return null;

        // The management read is where the concrete values come from - the definition says what
        // the fields <i>are</i>, the address says whose.
        var detail = await _gateway.GetEntryAsync(entry.EntrySysId, cancellationToken,
                                                  ContentfulActingCalls.Of(_attribution)).ConfigureAwait(false);
        var contentType = entry.ContentType;
        var defaultScope = new List<ContentExportField>();
        // Locale codes match case-insensitively here and against the default locale, so "en-US"
        // and "en-us" land in one scope.
        var perLocale = new Dictionary<string, List<ContentExportField>>(StringComparer.OrdinalIgnoreCase);
        // Every declared locale gets a scope up front, even an empty one, so the export lists each
        // locale whether or not it holds cells.
        foreach (var locale in _entries.Locales) perLocale[locale] = [];
        var refusals = new List<ContentExportRefusal>();

        foreach (var field in contentType.Fields)
        {
            // A declared field with no stored value is simply absent from the export, not refused.
            if (!detail.Fields.TryGetPropertyValue(field.Id, out var stored)) continue;
            // A JSON null or a bare value here is refused too, since only an object maps locale to
            // value.
            if (stored is not JsonObject perLocaleValues)
            {
                refusals.Add(new ContentExportRefusal(
                    field.Id,
                    "The stored value is not a map of locale to value, so this backend cannot place it in a scope."));
                continue;
            }
            foreach (var (localeCode, value) in perLocaleValues)
            {
                var cell = new ContentExportField(
                    ContentfulIds.TemplateField(contentType.Sys.Id, field.Id),
                    field.Id,
                    value?.ToJsonString() ?? "null",
                    NativeType(field),
                    isBookkeeping: false);
                if (!field.Localized)
                {
                    // A non-localized field's cell in the default locale goes to the default
                    // scope, not to that locale's own scope.
                    if (StringComparer.OrdinalIgnoreCase.Equals(localeCode, _entries.DefaultLocale))
                        defaultScope.Add(cell);
                    else
                        refusals.Add(new ContentExportRefusal(
                            field.Id,
                            "A non-localized field holds its one value in the default locale; "
                            + "a cell in another locale is not a value the content type declares.",
                            localeCode));
                    continue;
                }
                // A localized cell in the default locale goes to that locale's scope, never the
                // default scope.
                if (perLocale.TryGetValue(localeCode, out var scope)) scope.Add(cell);
                else refusals.Add(new ContentExportRefusal(
                    field.Id,
                    $"The space declares no locale '{localeCode}', so this cell has no scope to go in.",
                    localeCode));
            }
        }

        // Cells whose field is not declared are refused, not silently dropped.
        foreach (var (fieldId, _) in detail.Fields)
        {
            // Field ids compare ordinally here, so a stored id differing only in case from a
            // declared one is refused as undeclared.
            if (contentType.Fields.Any(field => StringComparer.Ordinal.Equals(field.Id, fieldId))) continue;
            refusals.Add(new ContentExportRefusal(
                fieldId,
                "The content type no longer declares this field, so its stored cells are not values of "
                + "the type and cannot be exported as content."));
        }

        // Everything sys arrives, trusted, in the default scope: the id, the version and, where
        // known, the created and updated dates.
        defaultScope.Add(new ContentExportField(null, "sys.id", entry.EntrySysId, "sys", true));
        // Invariant culture keeps the version digits free of the host's number formatting.
        defaultScope.Add(new ContentExportField(null, "sys.version",
            detail.Version.ToString(CultureInfo.InvariantCulture), "sys", true));
        // The round-trip "O" format keeps the offset and full precision, so a reader can parse the
        // date back exactly.
        if (detail.CreatedAt is { } created)
            defaultScope.Add(new ContentExportField(null, "sys.createdAt",
                created.ToString("O", CultureInfo.InvariantCulture), "sys", true));
        if (detail.UpdatedAt is { } updated)
            defaultScope.Add(new ContentExportField(null, "sys.updatedAt",
                updated.ToString("O", CultureInfo.InvariantCulture), "sys", true));

        // A root that yields no parent leaves the item's parent address null.
        var root = entry.ParentIn(_entries.ContentRootId);
        return new ContentExportItem(
            new ContentItemAddress(_entries.StoreId, entry.ItemId),
            string.IsNullOrWhiteSpace(entry.Name) ? contentType.Name : entry.Name,
            contentType.Sys.Id,
            root is { } parentId ? new ContentItemAddress(_entries.StoreId, parentId) : null,
            defaultScope,
            // One locale per declared locale, with no fields of its own.
            perLocale.Select(pair => new ContentExportLocale(
                pair.Key,
                [],
                // One unversioned version per locale, holding that locale's cells.
                [new ContentExportVersion(VersionSelector.Unversioned, pair.Value)])).ToList(),
            branchKey: null,
            refused: refusals);
    }

    /// <summary>The field's native type, with the link type appended for a link, which is
    /// meaningless without what it links to.</summary>
    private static string NativeType(CdaContentTypeField field) =>
        string.IsNullOrEmpty(field.LinkType) ? field.Type : $"{field.Type}/{field.LinkType}";
}
