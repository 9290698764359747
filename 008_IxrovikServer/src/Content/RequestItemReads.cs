using System.Runtime.CompilerServices;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Providers;
using Ixrovik.Security;

namespace Ixrovik.Server.Content;

/// <summary>
/// The ONE per-request item-read path: id/path location follows the
/// contract-reported identity under the served store; every read is keyed by
/// <c>(store, item, locale, version)</c> and checked for read access.
/// </summary>
internal sealed class RequestItemReads
{
    private readonly RequestContentReadOperation _owner;
    private readonly ConditionalWeakTable<ContentItemDescriptor, DescribedStub> _described = new();

    public RequestItemReads(RequestContentReadOperation owner) => _owner = owner;

    public ContentItemDescriptor? Item(string storeId, Guid itemId, string? locale, int? version, bool preserveLanguageName = false)
    {
        // The access check runs on the requested key before any store read, and again on the built
        // descriptor.
        if (!Allowed(storeId, itemId, locale, version))
        {
            return null;
        }

        return Checked(Describe(storeId, itemId, locale, version, preserveLanguageName));
    }

    public ContentItemDescriptor? ItemByPath(string storeId, string path, string? locale, int? version = null)
    {
        if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var browse = BrowseOf(storeId);
        // The locale is worked out only when a browse exists. With no explicit locale and no
        // declared default, the path read is refused.
        var tag = browse is null ? null : LocaleOf(storeId, locale, preserveLanguageName: false);
        if (browse is null || tag is null)
        {
            return null;
        }

        ContentRef? resolved;
        try
        {
            resolved = browse.Resolve(storeId, path.Trim(), tag);
        }
        catch (Exception error) when (!IsLifetime(error))
        {
            return null;
        }

        // A path that resolves into another store is refused, even if the contract reports a
        // match.
        if (resolved is null || !string.Equals(resolved.StoreId, storeId, StringComparison.Ordinal))
        {
            return null;
        }

        var item = Checked(Describe(storeId, resolved.ItemId, locale, version, false));
        // The check runs after the read because the item id is known only once the path has
        // resolved.
        return item is not null && Allowed(storeId, item.Id, locale, version) ? item : null;
    }

    public ContentItemReference? Reference(ContentItemReference? reference, bool preserveLanguageName = false)
    {
        // Touching the registrations makes a disposed operation fail before any read.
        _ = _owner.Registrations;
        if (reference is null)
        {
            return null;
        }

        return Item(reference.StoreId, reference.Id, reference.Language, reference.Version, preserveLanguageName)
            is { } item
            ? ContentItemReferences.ToContentItemReference(item)
            : null;
    }

    /// <summary>
    /// The verified identity's own exact version: one descriptor per
    /// contract-verified <c>(item, locale, version)</c>, or nothing.
    /// </summary>
    internal ContentItemDescriptor? Exact(string storeId, Guid itemId, string? locale, int version) =>
        Describe(storeId, itemId, locale ?? string.Empty, version > 0 ? version : null, preserveLanguageName: true);

    /// <summary>
    /// The stub the contract verified at this version
    /// (<see cref="IContentBrowse.Describe"/>) plus that version's persisted
    /// number (<see cref="IEditableContent.PersistedVersionOf"/>).
    /// </summary>
    internal (ContentStub Stub, int Version)? ExactStub(string storeId, Guid itemId, string? locale, int version) =>
        DescribeStub(storeId, itemId, locale ?? string.Empty, version > 0 ? version : null, preserveLanguageName: true);

    /// <summary>
    /// The verified stub as the <see cref="ContentItemDescriptor"/> the
    /// workbench consumes — built ONLY here, over the contract's own result,
    /// so it can never disagree with what was verified.
    /// </summary>
    internal static ContentItemDescriptor DescriptorOf(ContentStub stub, int version)
    {
        ArgumentNullException.ThrowIfNull(stub);
        var reference = stub.Reference;
        // An invariant reference locale becomes an empty language name on the descriptor.
        var locale = ContentLocales.IsInvariant(reference.Locale) ? string.Empty : reference.Locale;

        return new ContentItemDescriptor(
            reference.ItemId,
            stub.Name,
            string.IsNullOrWhiteSpace(stub.DisplayName) ? stub.Name : stub.DisplayName,
            stub.Place ?? string.Empty,
            reference.StoreId,
            locale,
            version,
            System.Guid.Empty,
            stub.Schema.DisplayName,
            stub.Parent?.ItemId ?? System.Guid.Empty,
            hasChildren: false,
            isMediaItem: stub.IsMediaItem)
        {
            // The stub's own type key, verbatim — never a rendered name.
            TypeKey = stub.Type,
            NativeId = reference.NativeId
        };
    }

    private ContentItemDescriptor? Describe(string storeId, Guid itemId, string? locale, int? version, bool preserveLanguageName)
    {
        var described = DescribeStub(storeId, itemId, locale, version, preserveLanguageName);
        if (described is not var (stub, number))
        {
            return null;
        }

        var item = DescriptorOf(stub, number);
        // The descriptor is keyed by identity in a weak table, so the stub lives no longer than
        // the descriptor. TryStubOf finds only descriptors built here, never an equal copy.
        _described.AddOrUpdate(item, new DescribedStub(stub, number));
        return item;
    }

    /// <summary>
    /// The stub/version a descriptor minted in <see cref="Describe"/> came
    /// from, for consumers that need the store's own identity past the
    /// descriptor.
    /// </summary>
    internal bool TryStubOf(ContentItemDescriptor? item, out ContentStub? stub, out int number)
    {
        stub = null;
        number = 0;
        _ = _owner.Registrations; // lifetime discipline: the request's own rows only
        if (item is not null && _described.TryGetValue(item, out var described))
        {
            stub = described.Stub;
            number = described.Number;
            return true;
        }

        return false;
    }

    private (ContentStub Stub, int Version)? DescribeStub(string storeId, Guid itemId, string? locale, int? version, bool preserveLanguageName)
    {
        if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty)
        {
            return null;
        }

        var browse = BrowseOf(storeId);
        if (browse is null)
        {
            return null;
        }

        var tag = LocaleOf(storeId, locale, preserveLanguageName);
        if (tag is null)
        {
            return null;
        }

        // The speller is read per request, never cached. The stub (and ITS
        // version) is what the contract verified.
        var speller = SpellerOf(storeId);
        try
        {
            VersionSelector selector;
            // Only a positive version picks a persisted one; null, 0 or negative read the current
            // version.
            if (version is > 0)
            {
                // No speller: a persisted version cannot be selected.
                if (speller is null)
                {
                    return null;
                }

                selector = speller.SelectorForPersistedVersion(version.Value);
            }
            else
            {
                selector = VersionSelector.Current;
            }

            var stub = browse.Describe(new ContentRef(storeId, itemId, tag, selector));
            // The contract's answer must carry back the very item and store asked for.
            if (stub is null || stub.Reference.ItemId != itemId || !string.Equals(stub.Reference.StoreId, storeId, StringComparison.Ordinal))
            {
                return null;
            }

            // Worked numbers: a moving version (current) is 0. With a speller, the number is its
            // persisted version, e.g. 3. With no speller, an unversioned store gives 0 and
            // anything else gives -1, which is refused.
            var number = stub.Reference.Version.IsMoving
                ? 0
                : speller?.PersistedVersionOf(stub.Reference.Version)
                    // no speller: an unversioned store's single version;
                    // anything else cannot be numbered
                    ?? (stub.Reference.Version.IsUnversioned ? 0 : -1);
            return number >= 0 ? (stub, number) : null;
        }
        catch (Exception error) when (!IsLifetime(error))
        {
            return null;
        }
    }

    /// <summary>
    /// The request-boundary locale rule: an explicit request wins (the
    /// all-locales wildcard is refused); otherwise the store's own declared
    /// default; else nothing. <paramref name="preserveLanguageName"/> is the
    /// exact-id projection only: an explicit empty language is kept as
    /// <c>(invariant)</c> instead of being negotiated.
    /// </summary>
    private string? LocaleOf(string storeId, string? locale, bool preserveLanguageName)
    {
        // This branch runs first, so an empty language under preserveLanguageName never falls
        // through to the store default.
        if (preserveLanguageName && string.IsNullOrEmpty(locale))
        {
            return "(invariant)";
        }

        if (!string.IsNullOrWhiteSpace(locale))
        {
            // "*" (all locales) is refused rather than passed on as a tag.
            return locale == "*" ? null : locale;
        }

        // Under preserveLanguageName with a whitespace-only locale, the result is null, not a
        // default.
        return preserveLanguageName ? null : Declaration(storeId) is { } declared && !string.IsNullOrWhiteSpace(declared) ? declared : null;
    }

    private string? Declaration(string storeId)
    {
        try
        {
            // The request's own registration declaration first, else the
            // served store's default locale.
            var text = _owner.FindRegistration(storeId)?.GetCapability<IContentBackendDeclaration>()?.DefaultLocale;
            return !string.IsNullOrWhiteSpace(text) ? text : _owner.Stores.Resolve(storeId)?.DefaultLocale;
        }
        catch (Exception error) when (!IsLifetime(error))
        {
            return null;
        }
    }

    private IEditableContent? SpellerOf(string storeId)
    {
        try
        {
            // The served store's editable capability is tried before the registration's own.
            return _owner.Stores.Resolve(storeId)?.Editable
                ?? _owner.FindRegistration(storeId)?.GetCapability<IEditableContent>();
        }
        catch (Exception error) when (!IsLifetime(error))
        {
            return null;
        }
    }

    private IContentBrowse? BrowseOf(string storeId) =>
        RequestEditorContentReadOperationFactory.Operation.BrowseOf(_owner.FindRegistration, _owner.Stores, storeId);

    /// <summary>
    /// Disposal and cancellation are the only errors that escape the reads; every other failure
    /// reads as "not found".
    /// </summary>
    private static bool IsLifetime(Exception error) =>
        error is ObjectDisposedException or OperationCanceledException;

    /// <summary>
    /// The request-level read check for the item at the requested locale and
    /// version.
    /// </summary>
    private bool Allowed(string storeId, Guid itemId, string? locale, int? version) =>
        _owner.Access.MayReadPairAt(storeId, itemId, locale, version ?? 0, subject: null);

    private ContentItemDescriptor? Checked(ContentItemDescriptor? item) =>
        item is not null && _owner.Access.MayReadPair(item) ? item : null;

    /// <summary>
    /// The verified stub and persisted version number a descriptor was built
    /// from.
    /// </summary>
    private sealed record DescribedStub(ContentStub Stub, int Number);

}
