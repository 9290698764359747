namespace Ixrovik.Security;

/// <summary>
/// Marks a subject resolver or acting-context switcher that the content kernel itself registers.
/// Such a service is not a replacement: account resolution and impersonation go through the
/// native adapter instead.
/// </summary>
public interface IKernelContentAccess
{
}
