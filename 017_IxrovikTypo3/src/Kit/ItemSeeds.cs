using System.Globalization;
using Ixrovik.Typo3.Protocol;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// The names TYPO3 item ids are derived from: one namespace for every id, and one key per record
/// built from the installation, the workspace and the record's address.
/// </summary>
public static class ItemSeeds
{
    /// <summary>The namespace every TYPO3 item id is named in.</summary>
    public static readonly Guid Namespace = new("5d1f6a0e-7c3b-4e52-9a1d-3f0b8c6e2a47");

    /// <summary>
    /// The key of one record in one workspace of an installation, or null when the installation
    /// is not a Guid in its canonical lower-case <c>D</c> spelling or the workspace is negative:
    /// two spellings of one installation would otherwise give two ids for one record.
    /// </summary>
    public static string? Of(string installation, long workspace, RecordAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        if (!Guid.TryParseExact(installation, "D", out var parsed) || parsed == Guid.Empty
            || !string.Equals(parsed.ToString("D"), installation, StringComparison.Ordinal) || workspace < 0)
            return null;
        return "ixrovik-record:" + installation + ":"
            + workspace.ToString(CultureInfo.InvariantCulture) + ":" + address;
    }
}
