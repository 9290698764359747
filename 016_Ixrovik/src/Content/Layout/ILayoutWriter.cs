/*
 * Synchronously writes a layout document for a store item, language and optional version,
 * conditional on an expected revision.
 */
using Ixrovik.Content.Layout.Model;

namespace Ixrovik.Content.Layout;

public interface ILayoutWriter
{
    ContentLayoutWriteReceipt SetLayout(
        string storeId,
        Guid itemId,
        string language,
        int? version,
        LayoutDocument layout,
        string expectedRevision);
}
