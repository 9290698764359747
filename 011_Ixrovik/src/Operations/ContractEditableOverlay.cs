namespace Ixrovik.Operations
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;
    using Ixrovik.Content;
    using Ixrovik.Content.Contracts;
    using Ixrovik.Content.Editor;
    using Ixrovik.Extensions.SystemFields;
    using Ixrovik.FieldSerializers;

    public sealed class ContractEditableOverlay
{
    private readonly IContentStores _stores;
    private readonly ContractEditDispatcher _dispatcher;

    public ContractEditableOverlay(IContentStores stores, ContractEditDispatcher dispatcher)
    {
        _stores = stores ?? throw new ArgumentNullException(nameof(stores));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>
    /// Hands the model's reads to the contract store. The binding is made
    /// on every load, because the route is part of what the model means,
    /// and a model that kept a previous store's kind of read would have
    /// no good answer on save. Returns the decision itself, because the
    /// caller is the only thing that can put a warning into the model.
    /// </summary>
    public async Task<EditingRouteDecision> ApplyAsync(EditorItemModel model, ContentRef reference)
    {
        if (reference is null)
        {
            throw new ArgumentNullException(nameof(reference));
        }

        // Before anything touches the backend: a store nothing answers
        // for stays on its own route.
        var backend = _stores.Resolve(reference);
        if (backend is null)
        {
            // Returned before the backend is touched, so an unregistered store never triggers a
            // load.
            return EditingRouteDecision.Legacy("no contract backend is registered for this store");
        }

        EditingView? view;
        try
        {
            // A view carried in the model's control data is reused only when Carried accepts it,
            // otherwise the backend is read again with no cancellation.
            view = Carried(model, reference, backend)
                ?? await backend.Editable.LoadForEditingAsync(reference, default(CancellationToken)).ConfigureAwait(false);
        }
        catch (ContentWriteException reason)
        {
            // The backend itself said why there is no contract view (#1097).
            // The reason travels into the UI on the legacy route rather
            // than being swallowed into the same silence as a missing
            // registration.
            return EditingRouteDecision.Legacy(
                "the contract backend cannot serve an editable view for this coordinate: " + reason.Message);
        }
        catch (NotSupportedException reason)
        {
            return EditingRouteDecision.Legacy(
                "the contract backend cannot serve an editable view for this coordinate: " + reason.Message);
        }

        // A null view is treated as no answer and leaves the model untouched.
        if (view is null)
        {
            // Nothing was loaded, so nothing is wired.
            return EditingRouteDecision.Legacy("the contract backend did not answer for this coordinate");
        }

        if (model is not null)
        {
            OverlaySystemFields(model, view, _dispatcher.SystemFieldSaveOf(reference.StoreId));
        }

        // KeepsReadHalfRoute can write the unchecked reason into the model, so this check comes
        // after the system field overlay and before any route is bound.
        if (model is not null && KeepsReadHalfRoute(model, view))
        {
            return EditingRouteDecision.Legacy(
                "the item's read half keeps its own route for this unchecked item");
        }

        // The route is bound even when the model is null; only the field overlay needs a model.
        var decision = _dispatcher.BindRoute(view, model?.Name);
        if (!decision.IsContract || model is null)
        {
            return decision;
        }

        Overlay(model, view);
        return decision;
    }

    /// <summary>
    /// Marks the model's fields that the view does not carry read-only
    /// wherever the system field save extension gives a reason for them.
    /// Only applies to a view that can be edited.
    /// </summary>
    internal static void OverlaySystemFields(
        EditorItemModel model,
        EditingView view,
        ISystemFieldSaveExtension saves)
    {
        if (model is null)
        {
            throw new ArgumentNullException(nameof(model));
        }

        if (view is null)
        {
            throw new ArgumentNullException(nameof(view));
        }

        // A missing extension or an unsaveable view leaves every field unchanged.
        if (saves is null || !view.CanEdit)
        {
            return;
        }

        foreach (var item in model.Fields ?? [])
        {
            // Only fields the view leaves out and whose Id parses as a non-empty Guid are asked
            // for a reason; the rest keep their current write state.
            if (view.Field(item.Name) is not null || !Guid.TryParse(item.Id, out var fieldId) || fieldId == Guid.Empty)
            {
                continue;
            }

            var reason = saves.ReadOnlyReasonOf(fieldId);
            if (reason is not null)
            {
                item.CanWrite = false;
                item.ReadOnlyReason = reason;
            }
        }
    }

    /// <summary>
    /// The view the control data carried, when it was made for *this* item
    /// and *this* backend's route — otherwise null, and the caller reads
    /// again.
    /// </summary>
    private static EditingView? Carried(EditorItemModel model, ContentRef reference, ContentBackend backend)
    {
        var view = model?.EditingView;
        if (view is null)
        {
            return null;
        }

        var held = view.Reference;
        var comparison = StringComparison.Ordinal;
        // Every coordinate must match for the carried view to be reused; the version is compared
        // only when the reference is not moving, so a moving reference accepts a view from any
        // version.
        if (!string.Equals(held.StoreId, reference.StoreId, comparison)
            || held.ItemId != reference.ItemId
            || !string.Equals(held.Locale, reference.Locale, comparison)
            || !reference.IsMoving && !held.Version.Equals(reference.Version)
            || !string.Equals(view.Route.BackendId, backend.BackendId, comparison))
        {
            return null;
        }

        return view;
    }

    public static void Overlay(EditorItemModel model, EditingView view) =>
        Overlay(model, view, NativeWireKinds);

    /// <summary>
    /// Attachment values stay with the legacy read and are never overwritten by Overlay.
    /// </summary>
    internal static readonly IReadOnlyCollection<ContentFieldKind> NativeWireKinds =
    [
        ContentFieldKind.Attachment,
    ];

    /// <summary>
    /// Takes the view's answers for every field whose kind is not in
    /// <paramref name="nativeWireKinds"/>; those keep what the legacy read
    /// already established.
    /// </summary>
    internal static void Overlay(EditorItemModel model, EditingView view, IReadOnlyCollection<ContentFieldKind> nativeWireKinds)
    {
        if (model is null)
        {
            throw new ArgumentNullException(nameof(model));
        }

        if (view is null)
        {
            throw new ArgumentNullException(nameof(view));
        }

        // Overlay repeats this check because it is also public and can be called without
        // ApplyAsync.
        if (KeepsReadHalfRoute(model, view))
        {
            return;
        }

        model.Revision = view.Revision?.Value;
        model.ReadOnlyReason = view.ReadOnlyReason;
        // An unsaveable view carries no unchecked reason into the model, since there is no save to
        // be unchecked.
        model.UncheckedReason = view.CanEdit ? view.UncheckedReason : null;
        model.UncheckedReasonCode = view.CanEdit ? view.UncheckedReasonCode : null;

        // ToDictionary throws if the view carries two fields with the same ordinal name.
        var fields = view.Fields.ToDictionary(field => field.Name, StringComparer.Ordinal);
        foreach (var item in model.Fields ?? [])
        {
            if (!fields.TryGetValue(item.Name, out var field))
            {
                continue;
            }

            // #1130: an attachment whose answer the binder withheld, and
            // which names a relation on another medium, reaches the form
            // read-only, with the reason the view gives for it.
            if (field.Kind == ContentFieldKind.Attachment && !field.CanWrite
                && NamesAnotherMedium(field, view.Reference))
            {
                item.CanWrite = false;
                item.ReadOnlyReason = field.ReadOnlyReason;
            }

            if (nativeWireKinds.Contains(field.Kind))
            {
                continue;
            }

            if (!field.CanWrite)
            {
                // A per-field refusal; the reason is in that field's own
                // ReadOnlyReason.
                item.CanWrite = false;
                item.ReadOnlyReason = field.ReadOnlyReason;

                // A refused field with no canonical value keeps the legacy value; only the
                // read-only mark changes.
                if (field.CanonicalValue is null)
                {
                    continue;
                }
            }

            if (!view.CanEdit)
            {
                // With the item unsaveable the field is read-only regardless.
                item.CanWrite = false;
            }

            if (field.Kind == ContentFieldKind.RichText && field.CanonicalValue is not null
                && field.RichTextSpelling == ContentRichTextSpelling.StructuredDocument)
            {
                // Structured rich text also gets a JSON copy of the canonical value alongside
                // RawValue.
                item.ValueJson = JsonSerializer.SerializeToUtf8Bytes(field.CanonicalValue);
            }

            item.RawValue = field.CanonicalValue ?? string.Empty;
            // A null canonical value leaves RawValue empty but HasValue false, and fallback or
            // standard values never count as set.
            item.HasValue = field.CanonicalValue is not null && !item.IsFallback && !item.IsStandardValue;
            item.IsCanonical = true;
            item.Kind = field.Kind;
        }
    }

    /// <summary>
    /// Whether the name labels a relation carried on some other medium —
    /// the only reading under which `CanWrite = false` means "switch" and
    /// not "the instructions do not authorize this medium at all" (#1130).
    /// </summary>
    private static bool NamesAnotherMedium(FieldValue value, ContentRef item) =>
        CanonicalFieldValues.TryParseAttachment(value.CanonicalValue, out var relationship)
        && relationship is not null
        && (!string.Equals(relationship.Store, item.StoreId, StringComparison.Ordinal)
            || !Guid.TryParse(relationship.Target, out var target)
            || target != item.ItemId);

    /// <summary>
    /// Whether the item's read half alone keeps the model it has (#192):
    /// the view can be edited, its save is not checked, and its revision
    /// differs from the model's. The model then takes the view's unchecked
    /// reason, unless it already carries a read-only reason.
    /// </summary>
    private static bool KeepsReadHalfRoute(EditorItemModel model, EditingView view)
    {
        // Only an editable view with an unchecked save whose revision differs from the model's
        // keeps the read half; a null view revision equals a null model revision and so does not
        // count as differing.
        if (!view.CanEdit
            || view.IsSaveChecked
            || string.Equals(model.Revision, view.Revision?.Value, StringComparison.Ordinal))
        {
            return false;
        }

        // A read-only reason already on the model wins, so the unchecked reason is copied only
        // when none is set; true is returned either way.
        if (model.ReadOnlyReason is null)
        {
            model.UncheckedReason = view.UncheckedReason;
            model.UncheckedReasonCode = view.UncheckedReasonCode;
        }

        return true;
    }
    }
}
