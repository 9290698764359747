/*
 * Turns two persisted field strings into an AgentEditorContextSettings. It accepts either the
 * current pair of checkbox values or a legacy three-way mode stored as a GUID in the live field.
 * ParseSettings passes the live field through both ParseLegacyMode and ParseCheckbox, then ORs
 * each result with the matching checkbox value.
 */
namespace Ixrovik.Agents;

/// <summary>
/// Shared rules for agent editor-context echo settings.
/// The two echo behaviors are independent: live context and capture on create.
/// </summary>
public static class AgentEditorContextPolicy
{
    /// <summary>
    /// Legacy dropdown option IDs. A live field holding one of these is mapped by ParseLegacyMode,
    /// and any other GUID counts as None.
    /// </summary>
    private static readonly Guid ActualNoneModeId = Guid.Parse("0c482cce-b91c-454b-95a2-b437ba2fdd7c");
    private static readonly Guid LegacyOnCreateModeId = Guid.Parse("b2c3d4e5-f6a7-8901-bcde-f12345678901");
    private static readonly Guid LegacyLiveModeId = Guid.Parse("c3d4e5f6-a7b8-9012-cdef-123456789012");

    private enum LegacyContextSource
    {
        None,
        OnCreate,
        Live
    }

    /// <summary>
    /// Parses persisted echo settings. Supports the current independent checkboxes and the legacy
    /// single three-way dropdown (None / On create only / Live).
    /// </summary>
    public static AgentEditorContextSettings ParseSettings(string liveFieldValue, string captureOnCreateFieldValue)
    {
        var legacy = ParseLegacyMode(liveFieldValue);
        // A legacy OnCreate GUID in the live field turns on capture even when the capture field is
        // blank. A GUID never parses as a checkbox, so the live flag stays off unless the legacy
        // value is Live.
        return new AgentEditorContextSettings
        {
            IncludeLiveEditorContext = legacy == LegacyContextSource.Live || ParseCheckbox(liveFieldValue),
            CaptureEditorContextOnCreate = legacy == LegacyContextSource.OnCreate || ParseCheckbox(captureOnCreateFieldValue)
        };
    }

    /// <summary>
    /// Collapses both modes into one flag via IncludeEditorContext; with the capture field left
    /// null, only the live field decides.
    /// </summary>
    public static bool ParseIncludeEditorContext(string liveFieldValue, string captureOnCreateFieldValue = null)
    {
        return ParseSettings(liveFieldValue, captureOnCreateFieldValue).IncludeEditorContext;
    }

    private static bool ParseCheckbox(string fieldValue)
    {
        var value = (fieldValue ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return false;
        }

        // After trimming, only "1" or "true", in any case, count as checked; values such as "yes"
        // or "on" read as false.
        if (string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    private static LegacyContextSource ParseLegacyMode(string fieldValue)
    {
        var value = (fieldValue ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return LegacyContextSource.None;
        }

        // Braces are stripped so "{...}" forms parse. A non-GUID value such as "true" falls to
        // None here and is picked up by ParseCheckbox instead.
        if (!Guid.TryParse(value.TrimStart('{').TrimEnd('}'), out var id))
        {
            return LegacyContextSource.None;
        }

        if (id == ActualNoneModeId)
        {
            return LegacyContextSource.None;
        }

        if (id == LegacyOnCreateModeId)
        {
            return LegacyContextSource.OnCreate;
        }

        if (id == LegacyLiveModeId)
        {
            return LegacyContextSource.Live;
        }

        return LegacyContextSource.None;
    }
}
