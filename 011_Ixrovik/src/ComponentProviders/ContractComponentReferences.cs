/*
 * Extension methods copy agent rows, contract rows and content stubs into portable
 * ContentItemReference values, each mapping its own field names onto Language, Path and
 * TemplateName. Any null source returns null.
 */
using System;
using Ixrovik.Ai;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.ComponentProviders;

/// <summary>Portable item references built from agent rows, contract rows and contract stubs.</summary>
public static class ContractComponentReferences
{
    public static ContentItemReference? ToComponentReference(this AgentItemRow? row)
    {
        if (row is null) return null;
        return new ContentItemReference
        {
            Id = row.Id,
            StoreId = row.StoreId,
            Language = row.Locale,
            Version = row.Version,
            Name = row.Name,
            Path = row.Path,
            TemplateName = row.TypeName,
            ParentId = row.ParentId
        };
    }

    public static ContentItemReference? ToComponentReference(this ContractRow? row)
    {
        if (row is null) return null;
        return new ContentItemReference
        {
            Id = row.ItemId,
            StoreId = row.StoreId,
            Language = row.Locale,
            Version = row.Version,
            Name = row.Name,
            Path = row.Place,
            TemplateName = row.TypeName,
            ParentId = row.Stub.Parent?.ItemId ?? Guid.Empty
        };
    }

    /// <summary>
    /// Uses ContractBrowseTree.PersistedVersionOf as the default way to number the stub's version.
    /// </summary>
    public static ContentItemReference? ToComponentReference(this ContentStub? stub)
        => ToComponentReference(stub, ContractBrowseTree.PersistedVersionOf);

    public static ContentItemReference? ToComponentReference(this ContentStub? stub, Func<ContentStub, int?> persistedVersionOf)
    {
        if (stub is null) return null;
        return new ContentItemReference
        {
            Id = stub.Reference.ItemId,
            StoreId = stub.Reference.StoreId,
            Language = stub.Reference.Locale,
            Version = persistedVersionOf(stub).GetValueOrDefault(),
            Name = stub.Name,
            Path = stub.Place,
            TemplateName = stub.Schema.DisplayName,
            ParentId = stub.Parent?.ItemId ?? Guid.Empty
        };
    }
}
