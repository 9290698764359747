/*
 * Publishes either a list of document changes or a bulk notice naming whole areas.
 */
using System.Collections.Generic;

namespace Ixrovik.Settings.Sql;

public interface ISettingsChangePublisher
{
	void Publish(IReadOnlyList<SettingsDocumentChange> changes);
	void PublishBulk(IReadOnlyCollection<string> areas);
}
