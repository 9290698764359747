namespace Ixrovik.Content.Contracts;

using Ixrovik.Utils;

/// <summary>
/// One permitted type choice when creating an item: a type and how the
/// store presents it.
/// </summary>
public sealed class ContentBrowseInsertOption
{
    public ContentBrowseInsertOption(
        string typeKey,
        string displayName,
        string? icon = null,
        string? thumbnail = null,
        bool hasLayout = false,
        bool isCommandTemplate = false,
        bool isBranch = false,
        string? command = null)
    {
        // The command is checked first, then the required names; a blank command throws before a
        // missing type key is reported.
        if (command is not null && command.Trim().Length == 0)
            throw new ArgumentException(
                "An option either names an editor command or names none; use null for none.",
                nameof(command));

        Command = command;
        TypeKey = ContentArguments.Required(typeKey, nameof(typeKey));
        DisplayName = ContentArguments.Required(displayName, nameof(displayName));
        if (icon is not null && icon.Trim().Length == 0)
            throw new ArgumentException(
                "An option either carries an icon or carries none; use null for none.",
                nameof(icon));
        if (thumbnail is not null && thumbnail.Trim().Length == 0)
            throw new ArgumentException(
                "An option either carries a thumbnail or carries none; use null for none.",
                nameof(thumbnail));

        Icon = icon;
        Thumbnail = thumbnail;
        HasLayout = hasLayout;
        IsCommandTemplate = isCommandTemplate;
        IsBranch = isBranch;
    }

    /// <summary>
    /// Required by ContentArguments.Required.
    /// </summary>
    public string TypeKey { get; }

    public string DisplayName { get; }

    /// <summary>The type's icon word, or <c>null</c>.</summary>
    public string? Icon { get; }

    /// <summary>The type's thumbnail word, or <c>null</c>.</summary>
    public string? Thumbnail { get; }

    /// <summary>Whether items of the type render their own layout.</summary>
    public bool HasLayout { get; }

    /// <summary>Whether the type is edited through a command template
    /// instead of field editing.</summary>
    public bool IsCommandTemplate { get; }

    /// <summary>Whether items of the type may have children.</summary>
    public bool IsBranch { get; }

    /// <summary>The editor command the choice belongs to, or <c>null</c>.</summary>
    public string? Command { get; }
}
