/*
 * Async custom words per dictionary id. Words are listed, added with a key and creator, removed by
 * key with a bool result, and versioned.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.SpellCheck;

public interface ICustomWordStore
{
	Task<IReadOnlyList<CustomWord>> ListAsync(string dictionaryId);

	Task<CustomWordAddResult> AddAsync(string dictionaryId, string key, string word, string createdBy);

	Task<bool> RemoveAsync(string dictionaryId, string key);

	Task<CustomWordsVersion> GetVersionAsync(string dictionaryId);
}
