using Rhino.Geometry;

namespace IxdeTo
{
    /// <summary>
    /// Cached position of the node.
    /// </summary>
    public class NodePositionCache
    {
        /// <summary>
        /// Percentual distance from start or end depending on the direction. 
        /// It is used to update the cache to preserve the length when the target curve changes.
        /// </summary>
        double m_percentualDistance = 0;
        /// <summary>
        /// The length of the curve when the cache is.updated. It is used to decide if actual cache is equal the the current target curve.
        /// </summary>
        double m_lengthCache = -1;
        /// <summary>
        /// The cached position.
        /// </summary>
        Point3d m_positionCache = Point3d.Unset;
        /// <summary>
        /// Define if the cache regards the parameter or the distance.
        /// </summary>
        bool m_isParam = true;
        /// <summary>
        /// Define the direction.
        /// </summary>
        bool m_fromStart = true;

        /// <summary>
        /// Create an instance.
        /// </summary>
        /// <param name="isParam">True is the position is associated by a parameter, false if uses a distance</param>
        public NodePositionCache(bool isParam = true)
        {
            m_isParam = isParam;
        }

        /// <summary>
        /// Retrieve the position.
        /// </summary>
        /// <param name="paramOrDist">The parameter or distance on the curve.</param>
        /// <param name="targetCurve">The target curve.</param>
        /// <param name="size">Gets its size. When it is set, nothing is cached.</param>
        /// <param name="fromStart">The curve direction.</param>
        public void CachePosition(double paramOrDist, Curve targetCurve, string size, bool fromStart = true)
        {
            // A non-empty size turns caching off; the previous cache is kept as is.
            if (!string.IsNullOrEmpty(size))
            {
                return;
            }

            // The length is stored so RetrieveCorrectParam can tell whether the curve has changed.
            var lenth = targetCurve.GetLength();
            
            if (m_isParam)
            {
                m_positionCache = targetCurve.PointAt(paramOrDist);
                var chunk = targetCurve.GetLength(new Interval(targetCurve.Domain.Min, paramOrDist));
                m_percentualDistance = chunk / lenth;
            }
            else
            {
                if (!fromStart)
                {
                    // Distance from the end is turned into distance from the start; e.g. 3 on a
                    // 10-long curve becomes 7, stored as 0.7.
                    paramOrDist = lenth - paramOrDist;
                }
                m_percentualDistance = paramOrDist / lenth;
                targetCurve.LengthParameter(paramOrDist, out var paramCurve);
                m_positionCache = targetCurve.PointAt(paramCurve);
            }

            
            m_fromStart = fromStart;
            m_lengthCache = lenth;
        }

        /// <summary>
        /// Retrieve cached data to update the input param.
        /// </summary>
        public bool RetrieveCorrectParam(Curve targetCurve, string size, out double paramOrDist)
        {
            paramOrDist = double.NaN;
            var crvLength = targetCurve.GetLength();
            if (m_positionCache == Point3d.Unset)
            {
                return false;
            }

            if (string.IsNullOrEmpty(size))
            {
                // An unchanged length counts as an unchanged curve, so the caller keeps its own
                // value.
                if (Rhino.RhinoMath.EpsilonEquals(crvLength, m_lengthCache, 0.01))
                {
                    return false;
                }

                // The cached point is projected onto the changed curve, keeping the node near the
                // same spot in space.
                if (!targetCurve.ClosestPoint(m_positionCache, out var closestParam))
                {
                    return false;
                }

                if (m_isParam)
                {
                    paramOrDist = closestParam;
                    return true;
                }

                paramOrDist = m_fromStart 
                    ? targetCurve.GetLength(new Interval(targetCurve.Domain.Min, closestParam)) 
                    : targetCurve.GetLength(new Interval(closestParam, targetCurve.Domain.Max));
            }
            else
            {
                // With a size set, the stored fraction is used: e.g. 0.3 on a 20-long curve gives
                // length 6, turned into a parameter when m_isParam is set.
                paramOrDist = m_percentualDistance;
                if (m_isParam)
                {
                    targetCurve.LengthParameter(m_percentualDistance * crvLength, out paramOrDist);
                }
                
                return true;
            }
         
           return true;
        }
    }
}
