/*
 * Usage window: Lifetime (zero, the default), Daily or Monthly.
 */
namespace Ixrovik.Ai;

public enum UsagePeriod
{
    Lifetime = 0,
    Daily = 1,
    Monthly = 2
}
