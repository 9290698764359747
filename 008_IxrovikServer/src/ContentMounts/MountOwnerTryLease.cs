namespace Ixrovik.Server.ContentMounts;

/// <summary>Tries to take a lease on a mount owner.</summary>
public delegate bool MountOwnerTryLease<in TOwner, TLease>(TOwner owner, out TLease? lease) where TLease : class;
