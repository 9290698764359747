/*
 * Three health states for a settings store: not configured, ready or unavailable.
 */
namespace Ixrovik.Settings;

public enum SettingsStoreHealth
{
	NotConfigured,
	Ready,
	Unavailable
}
