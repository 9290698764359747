/*
 * Names the five kinds a codec reports through ISettingsAreaCodec.Kind.
 */
namespace Ixrovik.Settings.Codecs;

public enum SettingsAreaCodecKind
{
	UnionById,

	SparseSingleton,

	AllOrNothing,

	CustomerOnly,

	DefaultsOnly
}
