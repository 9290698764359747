namespace Ixrovik.Agents;

/// <summary>
/// Effective agent-editor echo behavior: optional live tags (bound at invocation) and optional one-shot
/// capture on create. These are independent — unlike the former single dropdown.
/// </summary>
public sealed class AgentEditorContextSettings
{
    public bool IncludeLiveEditorContext { get; set; }

    public bool CaptureEditorContextOnCreate { get; set; }

    /// <summary>True when any editor-context echo mode is enabled.</summary>
    public bool IncludeEditorContext => IncludeLiveEditorContext || CaptureEditorContextOnCreate;
}
