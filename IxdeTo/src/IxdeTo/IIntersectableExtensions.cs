/*
 * Extension methods that let any IIntersectable reach its ExtendedCurvesCache through calls on the
 * object itself; each one forwards directly to the matching cache member.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace IxdeTo
{
    public static class IIntersectableExtensions
    {
        public static void ClearExtendedCurvesCache(this IIntersectable isectable)
        {
            isectable.ExtendedCurvesCache.Clear();
        }

        public static void CacheExtendedCurve(this IIntersectable isectable, Guid extendingParentId, string size, Curve extendedCurve)
        {
            isectable.ExtendedCurvesCache.CacheExtendedCurve(extendingParentId, size, extendedCurve);
        }

        public static bool ContainsBothParents(this IIntersectable isectable, Guid extendingParentId1, Guid extendingParentId2, string size)
        {
            return isectable.ExtendedCurvesCache.ContainsBothParents(extendingParentId1, extendingParentId2, size);
        }

        /// <summary>
        /// fromId is the extending parent's id; the result is null when nothing is cached for that
        /// id at that size.
        /// </summary>
        public static Curve GetExtendedCurve(this IIntersectable isectable, Guid fromId, string size)
        {
            return isectable.ExtendedCurvesCache.GetExtendedCurve(fromId, size);
        }

        public static List<Curve> GetAllExtendedCurves(this IIntersectable isectable)
        {
            return isectable.ExtendedCurvesCache.GetAllExtendedCurves();
        }

        public static bool IsExtendedCurvesCacheValid(this IIntersectable isectable)
        {
            return isectable.ExtendedCurvesCache.IsValid;
        }

        /// <summary>
        /// The validity flag is one value for the whole cache, not one per size. It is updated only
        /// when size is null or empty; a call with any non-empty size leaves the flag unchanged.
        /// </summary>
        public static void UpdateExtendedCurvesCacheValidity(this IIntersectable isectable, string size, bool valid)
        {
            if (string.IsNullOrEmpty(size))
            {
                isectable.ExtendedCurvesCache.IsValid = valid;
            }
        }
    }
}
