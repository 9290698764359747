namespace Ixrovik.Content.Contracts;

/// <summary>One option in a type's template change list: a type key and the name a person reads beside it.</summary>
public sealed class ContentTypeOption
{
    /// <summary>The option's type key — the value a later request names it by; never empty.</summary>
    public string TypeKey { get; }

    /// <summary>The type's display name.</summary>
    public string DisplayName { get; }

    /// <summary>The store's icon reference for the template, or null where none is stated.</summary>
    public string? Icon { get; }

    /// <summary>Creates an option. Type key and display name are required; icon is null or non-blank.</summary>
    /// <param name="typeKey">The store's own key for the type.</param>
    /// <param name="displayName">The type's display name.</param>
    /// <param name="icon">The optional icon reference.</param>
    public ContentTypeOption(string typeKey, string displayName, string? icon = null)
    {
        TypeKey = Utils.ContentArguments.Required(typeKey, nameof(typeKey));
        DisplayName = Utils.ContentArguments.Required(displayName, nameof(displayName));
        // A null icon means none; a blank one is refused so that "no icon" has one form.
        if (icon != null && icon.Trim().Length == 0)
        {
            throw new ArgumentException("An option either carries an icon or carries none; use null for none.",
                nameof(icon));
        }
        Icon = icon;
    }
}
