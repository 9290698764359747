namespace Ixrovik.Server.ContentMounts;

/// <summary>One configured mount as the generic collection's bookkeeping records it: the
/// binding-agnostic owner and the store identity its settings bind. Knowing both is what lets
/// ownership move without a generation build (ADR-0036 DD-3 side B); the CMS façade keeps the
/// rich (code, owner, settings) configuration shape and converts to this at the composition edge.</summary>
public sealed record ConfiguredMountOwner(IMountOwner Owner, string StoreId);
