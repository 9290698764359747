using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Identity;

/// <summary>
/// An item's identity in the external system that backs its store, the form needed to edit back
/// through that system's own interface (turn-extensibility.md §7.12) — carried by the store's
/// native Content facade (§5.4), one carrier per store for its extensions.
/// </summary>
public interface INativeIdentityExtension : IContentExtension
{
    /// <summary>This item's natural identity in its backing system, or <c>null</c> when the
    /// item carries none — identity-free is a statement, not a failure to determine.
    /// <paramref name="item"/> is a listing or enumeration stub; this question never
    /// reads the item's field content.</summary>
    NativeIdentity? NativeIdentityOf(ContentStub item);
}
