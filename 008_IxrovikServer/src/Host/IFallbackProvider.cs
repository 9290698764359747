namespace Ixrovik.Server.Host;

/// <summary>
/// The field-fallback seam the host registers. The neutral host resolves no fallback chains:
/// language and legacy fallback resolve through the content stores' own consent, so the seam
/// carries nothing.
/// </summary>
public interface IFallbackProvider;
