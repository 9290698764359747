namespace Ixrovik.Content.Contracts;

using System.Linq;
using Ixrovik.Utils;

/// <summary>A publish or unpublish destination: the key the store records, with display name and availability.</summary>
public sealed class ContentPublishTarget : IEquatable<ContentPublishTarget>
{
    public ContentPublishTarget(string key, string displayName, bool isAvailable = true, string? unavailableReason = null, string? note = null)
    {
        Key = ContentArguments.Required(key, nameof(key));
        DisplayName = ContentArguments.Required(displayName, nameof(displayName));
        // The reason is checked only when unavailable, and dropped when available, so an available
        // target never carries a reason.
        if (!isAvailable && string.IsNullOrWhiteSpace(unavailableReason))
            throw new ArgumentException("An unavailable target states why.", nameof(unavailableReason));
        IsAvailable = isAvailable;
        UnavailableReason = isAvailable ? null : unavailableReason;
        Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
    }

    public string Key { get; }
    public string DisplayName { get; }
    public bool IsAvailable { get; }
    public string? UnavailableReason { get; }
    public string? Note { get; }

    /// <summary>
    /// Equality is by key alone, ordinal; two targets with the same key but different names or
    /// availability are equal.
    /// </summary>
    public bool Equals(ContentPublishTarget? other) => other is not null && string.Equals(Key, other.Key, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is ContentPublishTarget other && Equals(other);

    /// <summary>
    /// Hash uses the same ordinal comparer as Equals, so the two agree for use in sets and
    /// dictionaries.
    /// </summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Key);

    public override string ToString() => Key;
}

/// <summary>
/// A publish: the exact coordinate of the item, the target it is published to, whether its descendants go with it, and the
/// revision the caller saw, where it names one.
/// </summary>
public sealed class ContentPublishRequest
{
    public ContentPublishRequest(ContentRef reference, ContentPublishTarget target, bool includeDescendants = false, RevisionToken? expectedRevision = null)
    {
        Reference = reference ?? throw new ArgumentNullException(nameof(reference));
        // A moving reference names whichever version stands at that coordinate when the call runs; which version the publish
        // covered is the one thing the person has to be told, so a publish names an exact coordinate.
        if (reference.IsMoving) throw new ArgumentException("A publish names the exact coordinate to publish.", nameof(reference));
        Target = target ?? throw new ArgumentNullException(nameof(target));
        IncludeDescendants = includeDescendants;
        ExpectedRevision = expectedRevision;
    }

    public ContentRef Reference { get; }
    public ContentPublishTarget Target { get; }

    /// <summary>Walk the descendants and publish every one of them that may be endorsed.</summary>
    public bool IncludeDescendants { get; }

    /// <summary>
    /// The exact revision the caller saw, so the publish can be refused when anything moved under it. Null accepts whatever
    /// stands when the publish runs.
    /// </summary>
    public RevisionToken? ExpectedRevision { get; }
}

/// <summary>
/// Proof that a backend was admitted to the registry (§21a F1): it names the store the backend was admitted under, and the
/// store identifier is derived from that store alone.
/// </summary>
/// <param name="store">The store the backend was admitted under.</param>
public sealed class ContentStoreRegistrationToken(ContentStore store)
{
    /// <summary>The store this token was issued for.</summary>
    public ContentStore Store { get; } = store ?? throw new ArgumentNullException(nameof(store));

    /// <summary>The store identifier: derived, and the only identifier of the store the token speaks for.</summary>
    public string StoreId => Store.Id;
}

/// <summary>
/// A content backend (§21a F1): the single thing the library asks about a store or an item. It declares which store it serves,
/// the capabilities that store states, and the faces themselves: the editable and access faces every backend must carry, and -
/// where the store can serve them - undo, publishing, composition, structural mutations, export and media. Declaring an
/// operation present without the face that serves it is a declaration error (I3), refused when the backend is built.
/// </summary>
public sealed class ContentBackend
{
    public ContentBackend(string backendId, string storeId, StoreOperationCapabilities capabilities, IEditableContent editable, IContentAccess access,
        IContentUndo? undo = null, IContentPublishing? publishing = null, IContentComposition? composition = null, IContentBrowse? browse = null,
        IContentTypes? types = null, IContentMutations? mutations = null, string? defaultLocale = null,
        IReadOnlyList<ContentStoreLocale>? locales = null, string? nativeName = null, ContentVersioning? versioning = null, IContentExport? export = null,
        IContentMedia? media = null, bool changesCoverLocalWrites = false, IContentValidation? validation = null, ContentListingReach listingReach = ContentListingReach.Complete,
        ContentPageLayouts pageLayouts = ContentPageLayouts.Carried, ContentChildOrder childOrder = ContentChildOrder.Native)
    {
        // Enum.IsDefined rejects casted integers outside the declared members.
        if (!Enum.IsDefined(listingReach))
            throw new ArgumentOutOfRangeException(nameof(listingReach));
        ListingReach = listingReach;
        if (!Enum.IsDefined(pageLayouts))
            throw new ArgumentOutOfRangeException(nameof(pageLayouts));
        PageLayouts = pageLayouts;
        if (!Enum.IsDefined(childOrder))
            throw new ArgumentOutOfRangeException(nameof(childOrder));
        // This check runs before the null check on capabilities below, so it guards null itself
        // and leaves the null refusal to that later line.
        if (childOrder is ContentChildOrder.ByDisplayName && capabilities is not null
            && (capabilities.Supports(ContentOperation.MoveToPosition) || capabilities.Supports(ContentOperation.CopyToPosition)))
            throw new ArgumentException("A store that keeps no order among a parent's items declares no positioned move or copy.", nameof(childOrder));
        ChildOrder = childOrder;
        BackendId = ContentArguments.Required(backendId, nameof(backendId));
        StoreId = ContentArguments.Required(storeId, nameof(storeId));
        Capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
        // Store identifiers are compared ordinally, so a case difference counts as a different
        // store.
        if (!string.Equals(capabilities.StoreId, StoreId, StringComparison.Ordinal))
            throw new ArgumentException("The capabilities belong to a different store.", nameof(capabilities));
        Editable = editable ?? throw new ArgumentNullException(nameof(editable));
        Access = access ?? throw new ArgumentNullException(nameof(access));

        // From here each declared-present operation requires the face that serves it, so a
        // declared operation can never fall through to a null face at call time.
        if (undo is null && capabilities.Supports(ContentOperation.Undo))
            throw new ArgumentException("A store that declares undo present implements it; a declared-present operation that only refuses is a bug.", nameof(undo));
        if (publishing is null && (capabilities.Supports(ContentOperation.Publish) || capabilities.Supports(ContentOperation.Unpublish)))
            throw new ArgumentException("A store that declares publish or unpublish present implements it.", nameof(publishing));
        if (publishing is null && (capabilities.Supports(ContentOperation.Archive) || capabilities.Supports(ContentOperation.Unarchive)))
            throw new ArgumentException("A store that declares archive or unarchive present implements the publishing face.", nameof(publishing));
        if (composition is null && CompositionOperations.AnyDeclared(capabilities))
            throw new ArgumentException("A store that declares a composition operation present implements it.", nameof(composition));
        if (mutations is null && MutationOperations.AnyDeclared(capabilities))
            throw new ArgumentException("A store that declares a structural mutation present implements it.", nameof(mutations));
        if (mutations is null && capabilities.Supports(ContentOperation.CreateWithIdentity))
            throw new ArgumentException("A store that declares creation under a requested identity implements the structural face.", nameof(mutations));

        Mutations = mutations;
        Undo = undo;
        Publishing = publishing;
        Composition = composition;
        Browse = browse;
        Types = types;

        // Empty or whitespace is refused so that null stays the only way to declare none.
        if (defaultLocale is not null && string.IsNullOrWhiteSpace(defaultLocale))
            throw new ArgumentException("A store either declares a default locale or declares none; use null for none.", nameof(defaultLocale));
        DefaultLocale = defaultLocale;
        // A null locale chart becomes an empty list, so Locales is never null.
        Locales = locales ?? [];
        if (nativeName is not null && string.IsNullOrWhiteSpace(nativeName))
            throw new ArgumentException("A store either declares a native name or declares none; use null for none.", nameof(nativeName));
        NativeName = nativeName;
        // Null versioning is allowed; an undefined enum value is not.
        if (versioning is not null && !Enum.IsDefined(versioning.Value))
            throw new ArgumentOutOfRangeException(nameof(versioning));
        Versioning = versioning;

        // A version add is served by the structural face, and only by a store that keeps a version history.
        if (capabilities.Supports(ContentOperation.AddVersion))
        {
            if (mutations is null) throw new ArgumentException("A store that declares a version add present implements the structural face.", nameof(mutations));
            // Null versioning fails this check too, so a version add needs an explicit Versioned
            // declaration.
            if (versioning != ContentVersioning.Versioned) throw new ArgumentException("Only a store that keeps a version history declares a version add.", nameof(versioning));
        }

        if (mutations is null && (capabilities.Supports(ContentOperation.MoveToPosition) || capabilities.Supports(ContentOperation.ChangeType)))
            throw new ArgumentException("A store that declares a positioned move or a type change present implements the structural face.", nameof(mutations));

        if (capabilities.Supports(ContentOperation.RemoveVersion))
        {
            if (mutations is null) throw new ArgumentException("A store that declares a version removal present implements the structural face.", nameof(mutations));
            if (versioning != ContentVersioning.Versioned) throw new ArgumentException("Only a store that keeps a version history declares a version removal.", nameof(versioning));
        }

        if (publishing is null && capabilities.Supports(ContentOperation.PublishJob))
            throw new ArgumentException("A store that declares its publishing face carries the whole publish job implements the publishing face.", nameof(publishing));
        if (mutations is null && DeclaresAnyItemWrite(capabilities))
            throw new ArgumentException("A store that declares a lock, a per-item copy, a move with a new name, an import or a bookkeeping write present implements the structural face.", nameof(mutations));
        if (publishing is null && capabilities.Supports(ContentOperation.SetPublishingRestrictions))
            throw new ArgumentException("A store that declares the publishing-restrictions write present implements the publishing face.", nameof(publishing));
        if (publishing is null && capabilities.Supports(ContentOperation.SchedulePublication))
            throw new ArgumentException("A store that declares publication scheduling present implements the publishing face.", nameof(publishing));
        if (mutations is null && capabilities.Supports(ContentOperation.CopyToPosition))
            throw new ArgumentException("A store that declares a positioned copy present implements the structural face.", nameof(mutations));

        Export = export;
        if (composition is null && capabilities.Supports(ContentOperation.PrepareCompoundContent))
            throw new ArgumentException("A store that declares compound-content preparation present implements the composition face.", nameof(composition));
        // The add-makes-content flag is a qualifier on the add, so it requires the add itself
        // declared present as well as the face.
        if (capabilities.Supports(ContentOperation.CompositionAddMakesContent)
                && (composition is null || !capabilities.Supports(ContentOperation.CompositionAdd)))
            throw new ArgumentException("A store that declares that its component add makes the component's content implements the composition face and declares the add present.", nameof(composition));
        // The fence qualifies publish, so it needs publish declared and the publishing face
        // present.
        if (capabilities.Supports(ContentOperation.PublishFence)
                && (publishing is null || !capabilities.Supports(ContentOperation.Publish)))
            throw new ArgumentException("A store that declares that its publish is fenced on the revision the person saw implements the publishing face and declares the publish present.", nameof(publishing));
        if (undo is null && capabilities.Supports(ContentOperation.UndoCreatedGraph))
            throw new ArgumentException("A store that declares the created-graph reversal present implements the undo face.", nameof(undo));
        if (export is null && capabilities.Supports(ContentOperation.ArchiveRoot))
            throw new ArgumentException("A store that declares the own-root archive present implements the export face.", nameof(export));
        if (media is null && capabilities.Supports(ContentOperation.MediaUpload))
            throw new ArgumentException("A store that declares media upload present implements the media face.", nameof(media));
        // Folders qualify upload, so folders without upload are refused even when a media face is
        // given.
        if (capabilities.Supports(ContentOperation.MediaFolders) && !capabilities.Supports(ContentOperation.MediaUpload))
            throw new ArgumentException("A store that declares that it keeps its media in folders declares the media upload present.", nameof(media));
        if (media is null && capabilities.Supports(ContentOperation.MediaReplace))
            throw new ArgumentException("A store that declares media replace present implements the media face.", nameof(media));
        if (media is null && capabilities.Supports(ContentOperation.MediaDelete))
            throw new ArgumentException("A store that declares media delete present implements the media face.", nameof(media));
        Media = media;
        ChangesCoverLocalWrites = changesCoverLocalWrites;
        Validation = validation;
    }

    /// <summary>
    /// A backend built from its faces (§21a §3): the backend identifier, capabilities, locales, native name, versioning, listing
    /// reach, page layouts and child order are read from the declaration, or from the editable face where it declares itself;
    /// the remaining faces are given. A backend whose store declares none of a face leaves that parameter out.
    /// </summary>
    /// <param name="declaration">The editable face's declaration; required unless the editable face is one (FW-CT-08).</param>
    /// <param name="export">The store's export face, or null where the store declares no export (§19).</param>
    /// <param name="media">The store's media face (§17a F2), or null where the store declares none.</param>
    public static ContentBackend FromFaces(string storeId, IEditableContent editable, IContentAccess access, IContentUndo? undo = null,
        IContentPublishing? publishing = null, IContentComposition? composition = null, IContentBrowse? browse = null, IContentTypes? types = null,
        IContentMutations? mutations = null, IContentExport? export = null, IContentMedia? media = null, IContentValidation? validation = null,
        IContentBackendDeclaration? declaration = null)
    {
        ArgumentNullException.ThrowIfNull(editable);
        // An explicit declaration wins over the editable face declaring itself; with neither the
        // call throws.
        var declared = declaration ?? editable as IContentBackendDeclaration
            ?? throw new ArgumentException("The editable face declares no backend, and no declaration was given.", nameof(declaration));
        // The store identifier comes from the caller, not the declaration, so the constructor's
        // capabilities check still binds the declared capabilities to the caller's store.
        return new ContentBackend(declared.BackendId, storeId, declared.Capabilities, editable, access, undo, publishing, composition, browse, types,
            mutations, declared.DefaultLocale, declared.Locales, declared.NativeName, declared.Versioning, export, media, declared.ChangesCoverLocalWrites, validation,
            declared.ListingReach, declared.PageLayouts, declared.ChildOrder);
    }

    public IContentValidation? Validation { get; }

    /// <summary>The reach of every ordered listing of the store's items (a store keyed by name, 26a §6; FW-BE-14); complete where nothing refuses.</summary>
    public ContentListingReach ListingReach { get; }

    /// <summary>Whether the store's page layouts are carried by its versions (FW-VE-02).</summary>
    public ContentPageLayouts PageLayouts { get; }

    /// <summary>The store's own order among a parent's items (FW-CT-11); position policed where there is no order.</summary>
    public ContentChildOrder ChildOrder { get; }

    /// <summary>Whether each write the editable face commits changes the view a reader of a version reads (F4).</summary>
    public bool ChangesCoverLocalWrites { get; }

    /// <summary>
    /// Each of these writes is served by the structural face, so any one of them declared requires
    /// mutations.
    /// </summary>
    static bool DeclaresAnyItemWrite(StoreOperationCapabilities capabilities)
        => capabilities.Supports(ContentOperation.Lock) || capabilities.Supports(ContentOperation.Unlock)
           || capabilities.Supports(ContentOperation.CopyWithIdentity) || capabilities.Supports(ContentOperation.CopyExcluding)
           || capabilities.Supports(ContentOperation.MoveWithNewName) || capabilities.Supports(ContentOperation.Import)
           || capabilities.Supports(ContentOperation.SetThumbnail) || capabilities.Supports(ContentOperation.LinkTypeDefaults);

    public string BackendId { get; }
    public string StoreId { get; }
    public StoreOperationCapabilities Capabilities { get; }
    public IEditableContent Editable { get; }
    public IContentAccess Access { get; }
    public IContentUndo? Undo { get; }
    public IContentPublishing? Publishing { get; }
    public IContentComposition? Composition { get; }
    public IContentMutations? Mutations { get; }
    public IContentBrowse? Browse { get; }
    public IContentTypes? Types { get; }

    /// <summary>
    /// The store's default locale, where it declares one; null where the store declares none, and a service fills the locale
    /// in and says so (I12).
    /// </summary>
    public string? DefaultLocale { get; }

    /// <summary>The chart of locales the store serves, in the backend tier (FW-LO). Empty for an invariant store.</summary>
    public IReadOnlyList<ContentStoreLocale> Locales { get; }

    /// <summary>The store's native name; where it declares none, a caller falls back on its registered display name (I12).</summary>
    public string? NativeName { get; }

    /// <summary>How the store keeps the versions it serves (F6); null where the store declares none.</summary>
    public ContentVersioning? Versioning { get; }

    /// <summary>The store's media face (§17a F2); null where the store states none of the media capabilities.</summary>
    public IContentMedia? Media { get; }

    /// <summary>The store's export face; null where the store declares none of the export operations (§19).</summary>
    public IContentExport? Export { get; }
}

/// <summary>
/// A store's declaration of one locale it serves, with its display name, an optional icon, and whether it is the store's default
/// (FW-LO). The code is the store-side identifier the store's content functions take.
/// </summary>
public sealed class ContentStoreLocale
{
    public ContentStoreLocale(string code, string displayName, bool isDefault = false, string? icon = null)
    {
        Code = ContentArguments.Required(code, nameof(code));
        // A blank display name falls back to the code, so DisplayName is never empty.
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? Code : displayName;
        // Empty or whitespace is refused so that null stays the only way to say no icon.
        if (icon is not null && string.IsNullOrWhiteSpace(icon))
            throw new ArgumentException("A locale either carries an icon or carries none; use null for none.", nameof(icon));
        IsDefault = isDefault;
        Icon = icon;
    }

    public string Code { get; }
    public string DisplayName { get; }
    public bool IsDefault { get; }
    public string? Icon { get; }
}

/// <summary>
/// The owner link (FW-CT-21) is a store relation, not a property value: set by the store from the page the item is made on, at creation only, read through
/// <see cref="ContentAccess.GetOwnerAsync"/>. It has no external locator name; its boundary verdicts are here, shared by every
/// supplier that can receive it as a save value (TST-FW-CT-21).
/// </summary>
public static class ContentOwnerLink
{
    /// <summary>The dictated reason, on a field that supplies the owner link as a default (TST-FW-CT-21.3).</summary>
    public const string ReadOnlyReason =
        "The owner link: set to the page the item was made on; removing the item from that page deletes it when nothing else uses it.";

    /// <summary>A field in the initial values naming the owner link is refused, named (TST-FW-CT-21.2).</summary>
    public static string InitialFieldRefusal(string fieldName) =>
        $"'{fieldName}' is the owner link; it is set from the page the item is made on - leave it out.";

    /// <summary>A save naming the owner link is refused, named (TST-FW-CT-21.1).</summary>
    public static string SaveRefusal(string fieldName) =>
        $"'{fieldName}' is the owner link; it names the page the item was made on and is not changed by a save.";
}

/// <summary>
/// The parent link (FW-CT-25) is a store relation, not a property value: set by the store from the parent coordinate, at creation
/// only, read through <see cref="ContentAccess.GetParentAsync"/>. It has no external locator name; its boundary verdicts are here,
/// shared by every supplier that can receive it as a save value.
/// </summary>
public static class ContentParentLink
{
    /// <summary>The reason a field that supplies the parent link as a default gives (TST-FW-CT-25.4).</summary>
    public const string ReadOnlyReason =
        "The parent link: set from the parent when the item is created; use a move to change an item's parent.";

    /// <summary>A field in the initial values naming the parent link is refused, named (TST-FW-CT-25.3).</summary>
    public static string InitialFieldRefusal(string fieldName) =>
        $"'{fieldName}' is the parent link; it is set from the parent coordinate - leave it out.";

    /// <summary>A save naming the parent link is refused, named (TST-FW-CT-25.1).</summary>
    public static string SaveRefusal(string fieldName) =>
        $"'{fieldName}' is the parent link; use a move to change an item's parent.";
}

/// <summary>
/// The validation declared against one field in the type (21a §10, F6; FW-CT-09): whether it is required, its pattern and
/// message, the four bars of rules, and the moments the editing service runs rules at: save runs the rules declared at the
/// workflow moment, explicit validation runs the rules declared on request, and publish runs the rules declared at the publish
/// moment. Every rule a moment runs is one of the field's bars.
/// </summary>
public sealed class ContentFieldValidation
{
    readonly IReadOnlyList<string> _atWorkflow;
    readonly IReadOnlyList<string> _onRequest;
    readonly IReadOnlyList<string> _atPublish;

    /// <param name="runAtWorkflow">The rules a save runs; null runs the workflow bar.</param>
    /// <param name="runOnRequest">The rules the person's validate runs; null runs the validate button's bar.</param>
    /// <param name="runAtPublish">The rules a publish runs; null runs none.</param>
    public ContentFieldValidation(bool required = false, string? pattern = null, string? message = null,
        IEnumerable<string>? validatorBar = null, IEnumerable<string>? workflow = null, IEnumerable<string>? validateButton = null,
        IEnumerable<string>? quickActionBar = null, IEnumerable<string>? runAtWorkflow = null, IEnumerable<string>? runOnRequest = null,
        IEnumerable<string>? runAtPublish = null)
    {
        Required = required;
        // An empty pattern or message becomes null, so IsEmpty and callers test only for null.
        Pattern = string.IsNullOrEmpty(pattern) ? null : pattern;
        Message = string.IsNullOrEmpty(message) ? null : message;
        ValidatorBar = Tokens(validatorBar);
        Workflow = Tokens(workflow);
        ValidateButton = Tokens(validateButton);
        QuickActionBar = Tokens(quickActionBar);
        // An unstated moment runs the whole bar it names: the workflow bar at save and the validate button at the explicit
        // validation. Only the publish moment's null is none: defaulting it to any bar would declare a publish rule the person
        // has declared to run elsewhere.
        _atWorkflow = Moment(runAtWorkflow is null ? Workflow : Tokens(runAtWorkflow), nameof(runAtWorkflow));
        _onRequest = Moment(runOnRequest is null ? ValidateButton : Tokens(runOnRequest), nameof(runOnRequest));
        // No fallback for publish: a null list yields no rules at publish.
        _atPublish = Moment(Tokens(runAtPublish), nameof(runAtPublish));
    }

    /// <summary>The rules declared to run at a moment, in the order given, each once.</summary>
    /// <param name="moment">The moment; all of the declared ones, and nothing else (TST-FW-CT-09.12).</param>
    public IReadOnlyList<string> RulesAt(ContentValidationMoment moment) => moment switch
    {
        ContentValidationMoment.Workflow => _atWorkflow,
        ContentValidationMoment.Explicit => _onRequest,
        ContentValidationMoment.Publish => _atPublish,
        _ => throw new ArgumentOutOfRangeException(nameof(moment), moment, "Not a validation moment this contract declares."),
    };

    public bool Required { get; }
    public string? Pattern { get; }
    public string? Message { get; }
    public IReadOnlyList<string> ValidatorBar { get; }
    public IReadOnlyList<string> Workflow { get; }
    public IReadOnlyList<string> ValidateButton { get; }
    public IReadOnlyList<string> QuickActionBar { get; }

    /// <summary>True when nothing was declared: not required, no pattern, no bar.</summary>
    public bool IsEmpty =>
        !Required && Pattern is null
            && ValidatorBar.Count is 0 && Workflow.Count is 0 && ValidateButton.Count is 0 && QuickActionBar.Count is 0;

    /// <summary>
    /// Blank entries are dropped; an all-blank or empty list is the shared empty array, so every
    /// bar is non-null.
    /// </summary>
    static IReadOnlyList<string> Tokens(IEnumerable<string>? values) =>
        values is null ? NoTokens : values.Where(value => !string.IsNullOrWhiteSpace(value)).ToList() is { Count: > 0 } kept ? kept.AsReadOnly() : NoTokens;

    /// <summary>
    /// Instance method because it reads the bars, which are assigned just before the constructor
    /// calls it.
    /// </summary>
    IReadOnlyList<string> Moment(IReadOnlyList<string> tokens, string parameter)
    {
        // An empty moment skips the bar check entirely and runs nothing.
        if (tokens.Count is 0) return NoTokens;
        // A moment runs only rules one of the field's bars states.
        var barred = new HashSet<string>(ValidatorBar.Concat(Workflow).Concat(ValidateButton).Concat(QuickActionBar), StringComparer.Ordinal);
        var declared = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<string>(tokens.Count);
        foreach (var token in tokens)
        {
            if (!barred.Contains(token))
                throw new ArgumentException($"A validation moment may run only rules one of the field's bars states: '{token}'.", parameter);
            // Duplicates are kept once in first-given order; ["a","b","a"] runs as ["a","b"].
            if (declared.Add(token)) list.Add(token);
        }
        return list.AsReadOnly();
    }

    static readonly string[] NoTokens = [];
}

/// <summary>
/// A store's type, as the content library sees it (F7, 21a §10): the schema the store's items carry, the name, the icon, the
/// fields, the item carrying the type's defaults, and the roles the type's fields play.
/// </summary>
public sealed class ContentTypeView
{
    public ContentTypeView(string storeId, ContentSchemaSummary schema, string name, IEnumerable<ContentTypeFieldView> fields, string? icon = null,
        ContentRef? canonicalDefaultsItem = null, IReadOnlyDictionary<ContentFieldRole, string>? fieldRoles = null)
    {
        StoreId = ContentArguments.Required(storeId, nameof(storeId));
        Schema = schema ?? throw new ArgumentNullException(nameof(schema));
        Name = ContentArguments.Required(name, nameof(name));
        // Fields are copied once, so later changes to the caller's sequence do not reach the view.
        Fields = (fields ?? throw new ArgumentNullException(nameof(fields))).ToList().AsReadOnly();
        if (icon is not null && string.IsNullOrWhiteSpace(icon))
            throw new ArgumentException("A type either carries an icon or carries none; use null for none.", nameof(icon));
        // Store identifiers compare ordinally, matching the backend's own check.
        if (canonicalDefaultsItem is not null && !string.Equals(canonicalDefaultsItem.StoreId, StoreId, StringComparison.Ordinal))
            throw new ArgumentException("A type's defaults are carried by an item of the same store.", nameof(canonicalDefaultsItem));
        Icon = icon;
        CanonicalDefaultsItem = canonicalDefaultsItem;
        // Roles runs after Fields is set, since it resolves each named field through
        // Field(string).
        FieldRoles = Roles(fieldRoles);
    }

    IReadOnlyDictionary<ContentFieldRole, ContentTypeFieldView> Roles(IReadOnlyDictionary<ContentFieldRole, string>? stated)
    {
        var roles = new Dictionary<ContentFieldRole, ContentTypeFieldView>();
        if (stated is null) return new System.Collections.ObjectModel.ReadOnlyDictionary<ContentFieldRole, ContentTypeFieldView>(roles);
        foreach (var pair in stated)
        {
            if (!Enum.IsDefined(pair.Key)) throw new ArgumentOutOfRangeException("fieldRoles", pair.Key, "Not a field role this contract declares.");
            // A later pair for the same role overwrites the earlier; a name matching no field
            // throws, and matching ignores case, taking the first such field.
            roles[pair.Key] = Field(pair.Value) ?? throw new ArgumentException($"A field role names a field of the type; '{pair.Value}' is none of its fields.", "fieldRoles");
        }
        return new System.Collections.ObjectModel.ReadOnlyDictionary<ContentFieldRole, ContentTypeFieldView>(roles);
    }

    /// <summary>The field of the type a role is played by; null on a type that declares none for the role (FW-CT-54).</summary>
    public ContentTypeFieldView? FieldPlaying(ContentFieldRole role) => FieldRoles.TryGetValue(role, out var field) ? field : null;

    /// <summary>The roles the type declares for its fields, by the role (FW-CT-54).</summary>
    public IReadOnlyDictionary<ContentFieldRole, ContentTypeFieldView> FieldRoles { get; }

    public string StoreId { get; }
    public ContentSchemaSummary Schema { get; }
    public string TypeKey => Schema.TypeKey;
    public string Name { get; }
    public string DisplayName => Schema.DisplayName;
    public string? Icon { get; }
    public IReadOnlyList<ContentTypeFieldView> Fields { get; }

    /// <summary>The item of the same store that carries the type's defaults (UIGAP-CT-09; 28); null where the store states none.</summary>
    public ContentRef? CanonicalDefaultsItem { get; }

    /// <summary>The field with this local identifier (21a §10.1: a field is addressed by its identifier, not its name); null where none of them is.</summary>
    public ContentTypeFieldView? Field(Guid fieldId) =>
        fieldId == Guid.Empty ? null : Fields.FirstOrDefault(field => field.FieldId == fieldId);

    /// <summary>
    /// The first field with this name, compared without regard to case (21a §10.1); null where none of them is. Every path that
    /// has an identifier resolves <see cref="Field(Guid)"/> instead.
    /// </summary>
    public ContentTypeFieldView? Field(string name) =>
        string.IsNullOrEmpty(name) ? null : Fields.FirstOrDefault(field => string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase));
}
