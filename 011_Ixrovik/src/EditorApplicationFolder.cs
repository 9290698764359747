namespace Ixrovik;

/// <summary>
/// Route segment naming the editor application, the folder holding the editor's files.
/// </summary>
public static class EditorApplicationFolder
{
    public const string Default = "ixrovik";

    private static string _current = Default;

    /// <summary>
    /// The folder name as it stands in the built URL. Unset, the default.
    /// Trimmed of slashes on write (the value lives inside URL paths);
    /// a null, empty, or whitespace value restores the default.
    /// </summary>
    public static string Current
    {
        get => _current;
        // Slashes are trimmed from both ends only. For example, "/editor/" is stored as "editor".
        set => _current = string.IsNullOrWhiteSpace(value) ? Default : value.Trim('/');
    }
}
