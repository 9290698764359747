using Ixrovik;

namespace Ixrovik.Content;

/// <summary>
/// Composition-root seam for constructing a per-snapshot <typeparamref name="T"/>
/// that nests a trace-log instance. Used by providers that need to stand up a
/// provider-owned <see cref="ITraceLog"/> wrapper at snapshot time (e.g. the
/// native content reader's writer-log adapter). Injected here without
/// exposing the provider's concrete return type.
/// </summary>
public delegate T TraceLogAdapterFactory<T>(ITraceLog traceLog);
