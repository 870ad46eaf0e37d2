/*
 * Counts cache hits and misses in static counters; calls are compiled away unless DEBUG is
 * defined, so other builds report zero.
 */
using System.Runtime.CompilerServices;
using System.Diagnostics;

namespace WelroNor;

public class CacheStatistics
{
    public static int MissCount { get; private set; } = 0;
    public static int HitCount { get; private set; } = 0;

    [Conditional("DEBUG")]
    public static void CacheMiss()
    {
        MissCount++;
    }

    [Conditional("DEBUG")]
    public static void CacheHit()
    {
        HitCount++;
    }
}
