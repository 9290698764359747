using System;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content.Editor;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// The paired read an operation's conversion and re-check run travel: the body runs
/// on the model the editing view shows when a builder can take it from there;
/// otherwise an editable builder builds the model.
/// </summary>
internal static class AgentPairedRead
{
    /// <summary>The paired model for the committed place, or the editable model when there is no view to take the body from.</summary>
    internal static async Task<EditorItemModel> BuildAsync(
        IEditorItemModelBuilder builder,
        AgentEditingView view,
        string storeId,
        Guid itemId,
        string locale,
        int version)
    {
        // The view's model is used only when the builder supports it and actually produced one;
        // otherwise falls through to the editable build.
        if (view?.View != null &&
            builder is IEditingViewEditorItemModelBuilder pairedBuilder &&
            pairedBuilder.BuildFromEditingView(storeId, itemId, locale, version, view.View) is { } paired)
        {
            return paired;
        }

        // A builder of neither kind yields null, which callers must handle.
        return builder is IEditableEditorItemModelBuilder editable
            ? await editable.BuildEditableAsync(storeId, itemId, locale, version, false, CancellationToken.None).ConfigureAwait(false)
            : null;
    }
}
