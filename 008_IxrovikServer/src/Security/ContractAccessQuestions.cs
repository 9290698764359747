using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Security;
using Ixrovik.Content.Workflows;
using Ixrovik.Extensions.Workflow;
using Ixrovik.Security;
using Ixrovik.Server.Content;

namespace Ixrovik.Server.Security;

/// <summary>
/// Asks a store's access face the access questions of a render host; any fault in the face counts as
/// a refusal, so a failing face neither takes the render down nor changes an answer.
/// </summary>
internal sealed class ContractAccessQuestions
{
    private readonly IContentStores _stores;
    private readonly Func<string, IContentAccess?> _faces;
    private readonly Func<string, IContentBrowse?> _browse;
    private readonly IContentExtensions? _extensions;
    private readonly ILogger? _logger;

    internal ContractAccessQuestions(
        IContentStores stores,
        Func<string, IContentAccess?>? faces = null,
        ILogger? logger = null,
        Func<string, IContentBrowse?>? browse = null,
        IContentExtensions? extensions = null)
    {
        _stores = stores ?? throw new ArgumentNullException(nameof(stores));
        // Default lookups resolve the backend on each question; a resolve fault is logged and
        // treated as no face.
        _faces = faces ?? (storeId => Resolve(storeId)?.Access);
        _browse = browse ?? (storeId => Resolve(storeId)?.Browse);
        _extensions = extensions;
        _logger = logger;
    }

    /// <summary>
    /// May <paramref name="subject"/> (<c>null</c> = the ambient administrator) exercise <paramref name="right"/>
    /// on <paramref name="item"/>'s version? Any fault is a refusal.
    /// </summary>
    internal bool Can(ContentAccessRight right, ContentItemDescriptor item, ContentSubject? subject = null)
        => item is not null && Can(right, item.StoreId, item.Id, item.LanguageName, item.Version, subject, defaultForBlankLocale: false);

    /// <summary>
    /// Builds the write reference for <see cref="ContentAccessRight.Write"/> and the read reference otherwise, and asks
    /// the matching question. <paramref name="defaultForBlankLocale"/> lets a blank language fold onto the default one.
    /// </summary>
    internal bool Can(ContentAccessRight right, string storeName, Guid itemId, string languageName, int version, ContentSubject? subject, bool defaultForBlankLocale)
    {
        var storeId = AccessRefs.StoreIdOf(_stores, storeName);
        if (storeId is null)
        {
            // An unknown store name is a refusal, not an error.
            return false;
        }

        var access = Face(storeId);
        if (access is null)
        {
            return false;
        }

        // A reference that cannot be built, for example for an unknown item or language, refuses
        // every right.
        var reference = right == ContentAccessRight.Write
            ? AccessRefs.ForWrite(_stores, storeId, itemId, languageName, version, defaultForBlankLocale)
            : AccessRefs.ForRead(_stores, storeId, itemId, languageName, version, defaultForBlankLocale);
        if (reference is null)
        {
            return false;
        }

        return right switch
        {
            ContentAccessRight.Read => Ask(access, a => a.MayRead(reference, subject)),
            ContentAccessRight.Write => Ask(access, a => a.MayEdit(reference, subject)),
            ContentAccessRight.Create => Ask(access, a => a.MayCreate(reference, subject: subject)),
            ContentAccessRight.Delete => Ask(access, a => a.MayDelete(reference, subject)),
            ContentAccessRight.Rename => Ask(access, a => a.MayRename(reference, subject)),
            ContentAccessRight.LanguageRead => Ask(access, a => a.MayReadLocale(reference.StoreId, reference.Locale, subject)),
            ContentAccessRight.LanguageWrite => Ask(access, a => a.MayWriteLocale(reference, subject)),
            _ => false
        };
    }

    /// <summary>
    /// The editor decision: edit and locale write rights, the item's workflow state, and whether it may be
    /// written in its workflow.
    /// </summary>
    internal EditorAccessDecision Editor(string storeName, Guid itemId, string languageName, int version, ContentSubject? subject, bool applyFinalStatePolicy)
    {
        var storeId = AccessRefs.StoreIdOf(_stores, storeName);
        var access = storeId is null ? null : Face(storeId);
        // The editor always folds a blank language onto the default one, unlike Can for a
        // descriptor.
        var reference = access is null ? null : AccessRefs.ForWrite(_stores, storeId!, itemId, languageName, version, defaultForBlankLocale: true);
        if (access is null || reference is null)
        {
            return Denied();
        }

        var mayEdit = Ask(access, a => a.MayEdit(reference, subject));
        var mayWriteLocale = Ask(access, a => a.MayWriteLocale(reference, subject));

        // A faulting browse face leaves the item without a workflow state and outside any workflow.
        ContentWorkflowState? state = null;
        var inWorkflow = false;
        try
        {
            var browse = _browse(reference.StoreId);
            state = browse?.WorkflowOf(reference);

            // Without a workflow state, only the store's workflow extension can tell whether the item is in a workflow.
            inWorkflow = state is not null || browse is not null && WorkflowExtensionOf(reference.StoreId) is { } workflow && workflow.HasWorkflow(reference);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log(ex);
        }

        var finalState = state?.IsFinal ?? false;

        // In a final state, unless the final-state policy applies, the lock right decides.
        var mayWriteInWorkflow = !applyFinalStatePolicy && finalState
            ? Ask(access, a => a.MayLock(reference, subject))
            : Ask(access, a => a.MayWriteInWorkflow(reference, subject));

        var descriptor = state is null
            ? null
            : new WorkflowStateDescriptor(Guid.TryParse(state.StateKey, out var stateId) ? stateId : Guid.Empty, state.StateName, state.IsFinal);

        return new EditorAccessDecision(mayEdit, mayWriteLocale, mayWriteInWorkflow, inWorkflow, descriptor, finalState);
    }

    private IWorkflowCommandsExtension? WorkflowExtensionOf(string storeId)
        => _extensions?.Of<IWorkflowCommandsExtension>(storeId);

    internal IContentAccess? Face(string storeId)
    {
        try
        {
            return _faces(storeId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log(ex);
            return null;
        }
    }

    /// <summary>Run a contract question; a refusal and any provider fault answer <c>false</c>.</summary>
    internal bool Ask(IContentAccess face, Func<IContentAccess, bool> question)
    {
        try
        {
            return question(face);
        }
        catch (Exception ex) when (AccessRefs.IsRefusal(ex))
        {
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log(ex);
            return false;
        }
    }

    internal static EditorAccessDecision Denied()
        => new(false, false, false, false, null, false);

    private ContentBackend? Resolve(string storeId)
    {
        try
        {
            return _stores.Resolve(storeId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log(ex);
            return null;
        }
    }

    private void Log(Exception error)
        => _logger?.LogDebug("[ContractAccess] Denied because the store's access face failed: {ExceptionType}", error.GetType().Name);
}
