using Ixrovik.ComponentProviders;

namespace Ixrovik.Content;

/// <summary>
/// Stamps native pool descriptors with the native reference's exact durable
/// provenance and the named provider package's identity. The editor supplies only
/// ComponentProviders.ContentItemReference — no file handle or database is read here.
/// </summary>
public delegate void NativeItemAttacher(
    Ixrovik.ComponentProviders.ContentItemReference reference,
    ContentItemDescriptor descriptor);
