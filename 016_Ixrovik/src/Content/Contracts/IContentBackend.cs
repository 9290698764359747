using System;
using System.Collections.Generic;
using Ixrovik.Security;

namespace Ixrovik.Content.Contracts;

public interface IContentBackendDeclaration
{
    string BackendId { get; }
    string NativeName { get; }                  // the engine's own word for the medium
    StoreOperationCapabilities Capabilities { get; }
    IReadOnlyList<ContentStoreLocale> Locales { get; }
    string DefaultLocale { get; }
    ContentVersioning Versioning { get; }
    /// <summary>
    /// When false, the caller must raise change notices for its own writes itself.
    /// </summary>
    bool ChangesCoverLocalWrites { get; }       // do our post-commit signals catch local writes,
                                                // or only other servers' writes?
    ContentListingReach ListingReach { get; }   // a listing is the whole answer, or a page of it?
    ContentPageLayouts PageLayouts { get; }
    ContentChildOrder ChildOrder { get; }       // by display name or as supplied?
}

public interface IContentChanges
{
    IDisposable Subscribe(Action<ChangeNotice> handler);
    void Notify(ChangeNotice notice);
}
