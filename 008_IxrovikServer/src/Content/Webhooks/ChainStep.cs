/*
 * Names four chain steps, each pinned to an explicit number.
 */
namespace Ixrovik.Server.Content.Webhooks;

internal enum ChainStep
{
    Outside = 0,
    Local = 1,
    Neutral = 2,
    Gap = 3,
}
