namespace Ixrovik.Settings;

/// <summary>
/// Which <see cref="CustomCommandConfig"/>s appear in the client's toolbar, frame menu and context
/// menu, and in what order each renders.
/// </summary>
public class CustomCommandsConfig
{
    /// <summary>
    /// The client's toolbar entries, in display order.
    /// </summary>
    public List<Guid> ToolbarCommandIds { get; set; } = new();

    /// <summary>The client's frame menu entries, in display order.</summary>
    public List<Guid> FrameMenuCommandIds { get; set; } = new();

    /// <summary>
    /// The client's context menu entries, in display order.
    /// </summary>
    public List<Guid> ContextMenuCommandIds { get; set; } = new();

    /// <summary>Copy including every list.</summary>
    public CustomCommandsConfig Clone() => new()
    {
        ToolbarCommandIds = new List<Guid>(ToolbarCommandIds),
        FrameMenuCommandIds = new List<Guid>(FrameMenuCommandIds),
        ContextMenuCommandIds = new List<Guid>(ContextMenuCommandIds)
    };
}

/// <summary>
/// A patch for <see cref="CustomCommandsConfig"/>, field-wise and independent across
/// <see cref="ToolbarCommandIds"/>, <see cref="FrameMenuCommandIds"/> and
/// <see cref="ContextMenuCommandIds"/>; each field uses <see cref="PatchValue{T}"/>.
/// </summary>
public class CustomCommandsConfigPatch
{
    /// <summary>
    /// Complete replacement for <see cref="CustomCommandsConfig.ToolbarCommandIds"/>, in the order
    /// given; no-op when unspecified.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<List<Guid>> ToolbarCommandIds { get; set; }

    /// <summary>
    /// Complete replacement for <see cref="CustomCommandsConfig.FrameMenuCommandIds"/>; no-op when
    /// unspecified.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<List<Guid>> FrameMenuCommandIds { get; set; }

    /// <summary>
    /// Complete replacement for <see cref="CustomCommandsConfig.ContextMenuCommandIds"/>; no-op when
    /// unspecified.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public PatchValue<List<Guid>> ContextMenuCommandIds { get; set; }
}

/// <summary>
/// A custom command that adds a named item to the client's surfaces. Which surfaces it appears on,
/// and in what order, is <see cref="CustomCommandsConfig"/>'s lists.
/// </summary>
public class CustomCommandConfig
{
    /// <summary>
    /// Stable identity of the command.
    /// </summary>
    public SettingsId Id { get; set; }

    /// <summary>Label the client draws the item with.</summary>
    public string? Label { get; set; }

    /// <summary>
    /// Structural name, so tooling can address a command by key rather than by its
    /// <see cref="Label"/>.
    /// </summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Kind of command, "agent" by default.</summary>
    public string Kind { get; set; } = "agent";

    /// <summary>SVG source the item draws as its glyph.</summary>
    public string? SvgIcon { get; set; }

    /// <summary>The agent profile the command launches, if any.</summary>
    public SettingsId? AgentProfileId { get; set; }

    /// <summary>
    /// The first prompt to send in the conversation, if any.
    /// </summary>
    public string? InitialPrompt { get; set; }

    /// <summary>
    /// Launch context for an agent command.
    /// </summary>
    public string? ContextMode { get; set; }

    /// <summary>
    /// Sort key within its surface's order, ascending; null when unset.
    /// </summary>
    public int? SortOrder { get; set; }

    /// <summary>Shallow copy.</summary>
    public CustomCommandConfig Clone() => (CustomCommandConfig)MemberwiseClone();
}

/// <summary>
/// Folds <see cref="CustomCommandsConfigPatch"/>es, field-wise: each of a patch's three fields is
/// folded independently, so changing one surface never wipes another's.
/// </summary>
public static class CustomCommandsConfigMerge
{
    /// <summary>
    /// Layers <paramref name="overrides"/>' specified fields over a copy of <paramref name="defaults"/>.
    /// </summary>
    public static CustomCommandsConfig Apply(CustomCommandsConfig defaults, CustomCommandsConfigPatch? overrides)
    {
        // Works on a copy, so the caller's defaults are never changed by the layering.
        var copy = defaults.Clone();
        if (overrides == null)
        {
            return copy;
        }

        // Only a specified, non-null value replaces the list; an unspecified or cleared field
        // leaves the default.
        if (overrides.ToolbarCommandIds.Value is { } toolbar)
        {
            // The list is copied so later edits to the result cannot reach the patch.
            copy.ToolbarCommandIds = new List<Guid>(toolbar);
        }

        if (overrides.FrameMenuCommandIds.Value is { } frame)
        {
            copy.FrameMenuCommandIds = new List<Guid>(frame);
        }

        if (overrides.ContextMenuCommandIds.Value is { } context)
        {
            copy.ContextMenuCommandIds = new List<Guid>(context);
        }

        return copy;
    }

    /// <summary>
    /// Folds <paramref name="update"/> onto <paramref name="stored"/>, field by field. Returns the
    /// folded patch, never mutating either argument.
    /// </summary>
    public static CustomCommandsConfigPatch Overlay(CustomCommandsConfigPatch? stored, CustomCommandsConfigPatch update)
    {
        // A missing stored patch folds like one with every field unspecified.
        var baseline = stored ?? new CustomCommandsConfigPatch();
        return new CustomCommandsConfigPatch
        {
            ToolbarCommandIds = Fold(baseline.ToolbarCommandIds, update.ToolbarCommandIds),
            FrameMenuCommandIds = Fold(baseline.FrameMenuCommandIds, update.FrameMenuCommandIds),
            ContextMenuCommandIds = Fold(baseline.ContextMenuCommandIds, update.ContextMenuCommandIds)
        };
    }

    private static PatchValue<T> Fold<T>(PatchValue<T> stored, PatchValue<T> update)
    {
        // A field the update leaves out keeps whatever the stored patch had for that surface.
        if (!update.IsSpecified)
        {
            return stored;
        }

        // A clear in the update drops the stored value back to unspecified, so the default applies
        // again; any other value replaces it.
        return update.IsClear ? PatchValue<T>.Unspecified : update;
    }
}
