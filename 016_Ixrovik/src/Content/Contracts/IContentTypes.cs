/*
 * Queries over a store's content types: type descriptions, creatable options under a parent,
 * native type id to key mapping, inheritance and well-known type checks.
 */
using System.Text.Json;

namespace Ixrovik.Content.Contracts
{
    public interface IContentTypes
    {
        ContentTypeView DescribeTypeOf(ContentRef reference);

        ContentTypeView DescribeType(string storeId, string typeKey);

        // Asks nothing of the schema; per-offer validity read from it.
        IReadOnlyList<ContentTypeOption> CreatableUnder(ContentRef parent);

        string TypeKeyOf(string storeId, Guid nativeTypeId);

        bool DescendsFrom(string storeId, string typeKey, string baseTypeKey);

        bool IsOfWellKnownType(string storeId, string typeKey, ContentWellKnownType wellKnown);
    }
}
