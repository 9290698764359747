using Ixrovik.Settings;

namespace Ixrovik.Naming;

/// <summary>
/// The content-name policy of the <c>InvalidItemNameChars</c> host setting: each invalid character becomes a space,
/// runs of spaces collapse to one, and a name left empty becomes <see cref="SettingsKeyRule.UnnamedKey"/>. An absent
/// or empty setting applies the default set.
/// </summary>
public sealed class ContentNamePolicy : IContentNamePolicy
{
    private readonly SettingsKeyRule _rule;

    public ContentNamePolicy(string invalidCharacters)
    {
        _rule = new SettingsKeyRule(invalidCharacters);
    }

    public string ProposeValidItemName(string name) => _rule.ProposeKey(name);
}
