/*
 * Holds a schema's type key and display name; both pass through ContentArguments.Required before
 * they are stored.
 */
namespace Ixrovik.Content.Contracts;

using Ixrovik.Utils;

public sealed class ContentSchemaSummary
{
    public ContentSchemaSummary(string typeKey, string displayName)
    {
        TypeKey = ContentArguments.Required(typeKey, nameof(typeKey));
        DisplayName = ContentArguments.Required(displayName, nameof(displayName));
    }

    public string TypeKey { get; }

    public string DisplayName { get; }
}
