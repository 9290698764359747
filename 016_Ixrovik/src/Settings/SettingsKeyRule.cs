using System;
using System.Text;

namespace Ixrovik.Settings;

/// <summary>
/// Turns what a person typed as a settings key into the key that is actually kept. Each invalid character
/// becomes a space, runs of spaces collapse to one, and a key that ends up empty becomes
/// <see cref="UnnamedKey"/>. A rule may instead defer the whole proposal to its backend.
/// </summary>
public sealed class SettingsKeyRule
{
    public const string DefaultInvalidCharacters = "<>:\"/\\|?*[]'%&#!";

    public const string InvalidCharactersSetting = "InvalidItemNameChars";

    /// <summary>
    /// The null cast picks the character-set constructor over the delegate one, so Default uses
    /// DefaultInvalidCharacters.
    /// </summary>
    public static SettingsKeyRule Default { get; } = new((string?)null);

    public const string UnnamedKey = "Unnamed item";

    private readonly char[]? invalidCharacters;

    private readonly Func<string, string>? _backendProposal;
    /// <summary>
    /// An empty or null set falls back to the default set, so this rule always replaces some
    /// characters.
    /// </summary>
    public SettingsKeyRule(string? invalidCharacters)
    {
        var source = string.IsNullOrEmpty(invalidCharacters) ? DefaultInvalidCharacters : invalidCharacters!;
        this.invalidCharacters = source.ToCharArray();
    }

    public SettingsKeyRule(Func<string, string> backendProposal)
    {
        _backendProposal = backendProposal ?? throw new ArgumentNullException(nameof(backendProposal));
    }

    /// <summary>
    /// Builds the rule from the <c>InvalidItemNameChars</c> host setting. When the setting is absent or empty
    /// the default set applies.
    /// </summary>
    public static SettingsKeyRule FromHostSettings() =>
        new(Ixrovik.Hosting.HostSettings.GetSetting(InvalidCharactersSetting));

    /// <summary>
    /// The characters this rule replaces, as one string. Null when the rule defers to its backend.
    /// </summary>
    public string? InvalidCharacters => invalidCharacters == null ? null : new string(invalidCharacters);

    /// <summary>
    /// A rule built from a backend delegate skips all local handling, including the empty-input
    /// case.
    /// </summary>
    public string ProposeKey(string? requested)
    {
        if (_backendProposal != null)
            return _backendProposal(requested!);
        if (string.IsNullOrWhiteSpace(requested))
            return UnnamedKey;

        var builder = new StringBuilder(requested!.Length);
        foreach (var character in requested)
            builder.Append(Array.IndexOf(invalidCharacters!, character) >= 0 ? ' ' : character);

        // Splitting on spaces and rejoining also trims the ends. For example "a<>b  c" becomes "a
        // b c".
        var collapsed = string.Join(" ", builder.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        return collapsed.Length == 0 ? UnnamedKey : collapsed;
    }

    /// <summary>
    /// A key is valid only when it is already its own proposal, compared ordinally, so "a  b" and "
    /// a" are not valid.
    /// </summary>
    public bool IsValidKey(string key) =>
        key != null && string.Equals(ProposeKey(key), key, StringComparison.Ordinal);
}
