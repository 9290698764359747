/*
 * Reads the reviews settings and updates them through a patch.
 */
namespace Ixrovik.Settings;

public interface IReviewsSettingsStore
{
	ReviewsSettings Get();
	void Update(ReviewsSettingsPatch patch);
}
