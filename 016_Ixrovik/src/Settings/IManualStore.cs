/*
 * Read access to the manual: its table of contents, a section by Guid, and a search with a
 * maxResults limit.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Settings;

public interface IManualStore
{
	IReadOnlyList<ManualTocNode> GetToc();

	ManualSectionView GetSection(Guid id);

	IReadOnlyList<ManualSearchHit> Search(string query, int maxResults);
}
