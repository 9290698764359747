/*
 * Create, read, update and delete for comment tag configurations, plus Reorder, which takes the
 * tag ids as an ordered list.
 */
using System.Collections.Generic;

namespace Ixrovik.Settings;

public interface ICommentTagStore
{
	IReadOnlyList<CommentTagConfig> GetAll();
	CommentTagConfig Get(SettingsId id);
	SettingsId Create(CommentTagConfig config);
	void Update(CommentTagConfig config);
	void Delete(SettingsId id);
	void Reorder(IReadOnlyList<SettingsId> order);
}
