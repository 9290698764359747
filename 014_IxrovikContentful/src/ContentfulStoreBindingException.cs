using System;

namespace Ixrovik.Contentful;

/// <summary>
/// Store construction refused a contract-mismatched binding.
/// </summary>
public sealed class ContentfulStoreBindingException : InvalidOperationException
{
    /// <summary>
    /// Being an InvalidOperationException, existing catch blocks for that type also catch this
    /// mismatch.
    /// </summary>
    public ContentfulStoreBindingException(string message)
        : base(message)
    {
    }
}
