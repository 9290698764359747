/*
 * Turns one store's list of declared operations into a frozen lookup of how strongly each is
 * guaranteed. Each StoreOperationCapability pairs one operation with one guarantee.
 * StoreOperationCapabilities folds those pairs into a private dictionary when it is constructed,
 * and afterwards only reads it. Queries treat an operation that was never declared the same as one
 * declared with the None guarantee.
 */
using Ixrovik.Providers;
using Ixrovik.Utils;

namespace Ixrovik.Content.Contracts;

/// <summary>What one operation guarantees, as registered.</summary>
public sealed class StoreOperationCapability
{
    public StoreOperationCapability(ContentOperation operation, OperationGuarantee guarantee)
    {
        // Enum.IsDefined rejects integers cast to the enum that name no member, so every stored
        // pair holds real members.
        if (!Enum.IsDefined(typeof(ContentOperation), operation)) throw new ArgumentOutOfRangeException(nameof(operation));
        if (!Enum.IsDefined(typeof(OperationGuarantee), guarantee)) throw new ArgumentOutOfRangeException(nameof(guarantee));
        Operation = operation;
        Guarantee = guarantee;
    }

    public ContentOperation Operation { get; }
    public OperationGuarantee Guarantee { get; }

    /// <summary>Present means the operation exists, however strongly it is guaranteed.</summary>
    public bool IsPresent => Guarantee != OperationGuarantee.None;
}

/// <summary>The machine's answer to one store's declaration, resolved and frozen.</summary>
public sealed class StoreOperationCapabilities
{
    private readonly IReadOnlyDictionary<ContentOperation, OperationGuarantee> _guarantees;

    public StoreOperationCapabilities(
        string storeId,
        ContentCapabilitySet capabilities,
        IEnumerable<StoreOperationCapability> operations)
    {
        StoreId = ContentArguments.Required(storeId, nameof(storeId));
        Capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
        if (operations == null) throw new ArgumentNullException(nameof(operations));
        Dictionary<ContentOperation, OperationGuarantee> guarantees = new Dictionary<ContentOperation, OperationGuarantee>();
        // A null entry anywhere in the sequence fails the whole construction rather than being
        // skipped.
        foreach (StoreOperationCapability capability in operations)
        {
            if (capability == null) throw new ArgumentException("An operation capability cannot be null.", nameof(operations));
            // A second entry for the same operation throws even when both carry the same guarantee
            // or one carries None, so no declaration silently overrides another.
            if (guarantees.ContainsKey(capability.Operation))
                throw new ArgumentException("Duplicate operation: " + capability.Operation, nameof(operations));
            guarantees.Add(capability.Operation, capability.Guarantee);
        }
        _guarantees = guarantees;
    }

    public string StoreId { get; }
    public ContentCapabilitySet Capabilities { get; }

    public OperationGuarantee GuaranteeOf(ContentOperation operation)
    {
        if (!Enum.IsDefined(typeof(ContentOperation), operation)) throw new ArgumentOutOfRangeException(nameof(operation));
        // An undeclared operation answers None, so Supports is false for it exactly as for one
        // declared with None.
        return _guarantees.TryGetValue(operation, out OperationGuarantee guarantee)
            ? guarantee : OperationGuarantee.None;
    }

    /// <summary>
    /// Supports goes through GuaranteeOf, so an undefined enum value throws here instead of
    /// answering false.
    /// </summary>
    public bool Supports(ContentOperation operation) => GuaranteeOf(operation) != OperationGuarantee.None;

    /// <summary>Declared operations in catalogue order; None is not listed.</summary>
    public IReadOnlyList<StoreOperationCapability> Declared =>
        _guarantees
            .Where(entry => entry.Value != OperationGuarantee.None)
            .OrderBy(entry => entry.Key)
            .Select(entry => new StoreOperationCapability(entry.Key, entry.Value))
            .ToList();
}
