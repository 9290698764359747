using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Identity;

/// <summary>One application-provided identifier for the resolved item.</summary>
public sealed class NativeIdentity
{
    public NativeIdentity(string label, string value, NativeAppLink? app = null)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            throw new ArgumentException("A native id is named by the store.", nameof(label));
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("A native id has a value.", nameof(value));
        }

        // Label and value are both trimmed, so stray whitespace from a store does not make two ids
        // look different.
        Label = label.Trim();
        Value = value.Trim();
        App = app;
    }

    /// <summary>The store's own name for this identifier.</summary>
    public string Label { get; }

    /// <summary>The identifier itself.</summary>
    public string Value { get; }

    /// <summary>
    /// Where this content opens in an admin or native app; null where none was declared.
    /// </summary>
    public NativeAppLink? App { get; }
}

/// <summary>An admin application's link to this one item, declared rather than probed.</summary>
public sealed class NativeAppLink
{
    public NativeAppLink(Uri address, string label)
    {
        if (address is null)
        {
            throw new ArgumentNullException(nameof(address));
        }

        // Only absolute http or https addresses are accepted, and none may carry user info, so a
        // stored link never holds credentials.
        if (!address.IsAbsoluteUri || address.Scheme is not ("http" or "https") || !string.IsNullOrEmpty(address.UserInfo))
        {
            throw new ArgumentException("An application link is an absolute http(s) address without credentials.", nameof(address));
        }

        if (string.IsNullOrWhiteSpace(label))
        {
            throw new ArgumentException("An application link says where it opens.", nameof(label));
        }

        Address = address;
        Label = label.Trim();
    }

    public Uri Address { get; }

    /// <summary>The destination in clear for a reader deciding whether to follow.</summary>
    public string Label { get; }
}
