/*
 * Pairs a loaded spell dictionary with its installation record. The constructor rejects null for
 * either, so both properties are always set.
 */
namespace Ixrovik.SpellCheck;

public sealed class SpellDictionaryHandle
{
    public SpellDictionaryHandle(ISpellDictionary dictionary, SpellCheckInstallation installation)
    {
        Dictionary = dictionary ?? throw new ArgumentNullException(nameof(dictionary));
        Installation = installation ?? throw new ArgumentNullException(nameof(installation));
    }

    public ISpellDictionary Dictionary { get; }
    public SpellCheckInstallation Installation { get; }
}
