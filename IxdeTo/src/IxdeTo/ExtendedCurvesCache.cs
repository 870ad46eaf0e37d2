/*
 * Stores extended curves in two levels: first by the Guid of the extending parent, then by a size
 * string, keeping one curve for each parent-and-size pair. Caching a pair that already exists
 * replaces its curve, and lookups return null when either level is missing. IsValid is a separate
 * flag that the cache itself never reads or changes; callers set and check it.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace IxdeTo
{
    public class ExtendedCurvesCache
    {
        public bool IsValid { get; set; } = true;
        /// <summary>
        /// Maps size strings to curves for a single parent.
        /// </summary>
        internal class ExtendedCurvesCacheBySize
        {
            private System.Collections.Generic.Dictionary<string, Curve> m_extenedCurvesCacheBySize = new System.Collections.Generic.Dictionary<string, Curve>();
            public void Clear()
            {
                m_extenedCurvesCacheBySize.Clear();
            }

            /// <summary>
            /// Replaces the curve when the size is already present, so a size never holds more than
            /// one curve.
            /// </summary>
            public void CacheExtendedCurveAndSize(string size, Curve extendedCurve)
            {
                if(m_extenedCurvesCacheBySize.ContainsKey(size))
                {
                    m_extenedCurvesCacheBySize[size] = extendedCurve;
                }
                else
                {
                    m_extenedCurvesCacheBySize.Add(size, extendedCurve);
                }
            }

            public bool ContainsSize(string size)
            {
                return m_extenedCurvesCacheBySize.ContainsKey(size);
            }

            /// <summary>
            /// Returns null for a size that is not cached, rather than throwing.
            /// </summary>
            public Curve GetExtendedCurve(string size)
            {
                Curve extendedCurve = null;
                if (m_extenedCurvesCacheBySize.ContainsKey(size))
                {
                    extendedCurve = m_extenedCurvesCacheBySize[size];
                }
                return extendedCurve;
            }

            /// <summary>
            /// Gathers the curve of every size, in the order the keys enumerate.
            /// </summary>
            public List<Curve> GetAllExtendedCurves()
            {
                List<Curve> extendedCurves = new List<Curve>();
                foreach (var size in m_extenedCurvesCacheBySize.Keys)
                {
                    extendedCurves.Add(m_extenedCurvesCacheBySize[size]);
                }
                return extendedCurves;
            }

        }
        private Dictionary<Guid, ExtendedCurvesCacheBySize> m_extendedCurvesCache = new Dictionary<Guid, ExtendedCurvesCacheBySize>();
        public void Clear()
        {
            m_extendedCurvesCache.Clear();
        }

        /// <summary>
        /// Creates the per-size map when a parent gets its first curve, so every parent key has at
        /// least one size.
        /// </summary>
        public void CacheExtendedCurve(Guid extendingParentId, string size, Curve extendedCurve)
        {
            if (m_extendedCurvesCache.ContainsKey(extendingParentId))
            {
                m_extendedCurvesCache[extendingParentId].CacheExtendedCurveAndSize(size, extendedCurve);
            }
            else
            {
                ExtendedCurvesCacheBySize cacheBySize = new ExtendedCurvesCacheBySize();
                cacheBySize.CacheExtendedCurveAndSize(size, extendedCurve);
                m_extendedCurvesCache.Add(extendingParentId, cacheBySize);
            }
        }

        /// <summary>
        /// Returns true only if both parents have a curve cached under the same size. For example,
        /// parent A cached at "2" and parent B at "3" gives false for size "2". Passing the same id
        /// twice checks just that one parent.
        /// </summary>
        public bool ContainsBothParents(Guid extendingParentId1, Guid extendingParentId2, string size)
        {
            if (!m_extendedCurvesCache.ContainsKey(extendingParentId1) || !m_extendedCurvesCache[extendingParentId1].ContainsSize(size))
            {
                return false;
            }
            if(!m_extendedCurvesCache.ContainsKey(extendingParentId2) || !m_extendedCurvesCache[extendingParentId2].ContainsSize(size))
            {
                return false;
            }
            return true;
        }

        public Curve GetExtendedCurve(Guid extendedNodeId, string size)
        {
            Curve curve = null;
            if (m_extendedCurvesCache.ContainsKey(extendedNodeId))
            {
                curve = m_extendedCurvesCache[extendedNodeId].GetExtendedCurve(size);
            }
            return curve;
        }

        /// <summary>
        /// Flattens the curves of all parents into one new list, which is empty when nothing is
        /// cached.
        /// </summary>
        public List<Curve> GetAllExtendedCurves()
        {
            List<Curve> extendedCurves = new List<Curve>();
            foreach (var extendingParentId in m_extendedCurvesCache.Keys)
            {
                extendedCurves.AddRange(m_extendedCurvesCache[extendingParentId].GetAllExtendedCurves());
            }
            return extendedCurves;
        }
    }
}
