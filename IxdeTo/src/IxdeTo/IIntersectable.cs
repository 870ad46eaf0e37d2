/*
 * Exposes a single read-only property holding an extended-curves cache.
 */
using System.Collections.Concurrent;

using Rhino.Input.Custom;
using Rhino.Geometry;

namespace IxdeTo
{
    public interface IIntersectable
    {
        ExtendedCurvesCache ExtendedCurvesCache { get; }
    }
}
