/*
 * Check returns a bool for a word, and Suggest returns a list bounded by a max argument.
 */
using System.Collections.Generic;

namespace Ixrovik.SpellCheck;

public interface ISpellDictionary
{
	bool Check(string word);

	IReadOnlyList<string> Suggest(string word, int max);
}
