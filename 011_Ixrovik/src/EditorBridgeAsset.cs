/*
 * Internal list of three editor bridge assets; Bridge, declared first, has the value zero.
 */
namespace Ixrovik;

internal enum EditorBridgeAsset
{
    Bridge,
    Html2Canvas,
    Snapdom
}
