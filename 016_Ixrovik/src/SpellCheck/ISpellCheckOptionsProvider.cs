/*
 * Returns spell check options from its single Get method.
 */
namespace Ixrovik.SpellCheck;

public interface ISpellCheckOptionsProvider
{
	SpellCheckOptions Get();
}
