/*
 * Wraps RhinoCommon curve intersection calls behind a cheap pre-test. Filter compares the two
 * curves' quick bounding boxes in X and Y only. The exact Intersection.CurveCurve or
 * Curve.PlanarCurveCollision runs only when those boxes overlap within tolerance. The lookup
 * helpers build on CurveCurve and pick one event from its result: the one nearest a target
 * ParameterA, the one at a clamped list position, or the one whose PointB is nearest a given
 * point.
 */
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace IxdeTo
{
    public static class FastIntersection
    {
        /// <summary>
        /// GetBoundingBox(false) asks for the fast, possibly loose box. It can report overlap where
        /// the curves do not meet, but it only serves to reject pairs before the exact call.
        /// </summary>
        private static bool Filter(Curve crvA, Curve crvB, double tolerance)
        {
            var bboxA = crvA.GetBoundingBox(false);
            var bboxB = crvB.GetBoundingBox(false);
            return BoxesIntersect(bboxA, bboxB, tolerance);
        }

        internal static bool PlanarCurveCollision(Curve crvA, Curve crvB, Plane testplane, double tolerance = 0.01)
        {
            // The && short-circuits, so the exact planar test is skipped whenever the boxes are
            // apart.
            return Filter(crvA, crvB, tolerance) && Curve.PlanarCurveCollision(crvA, crvB, testplane, tolerance);
        }

        public static bool CurveCurve(Curve crvA, Curve crvB, double tolerance, double overlap, out CurveIntersections isections)
        {
            // The boxes are widened by the larger of tolerance and overlap, so a near miss that
            // either value could still report is not rejected early.
            if (Filter(crvA, crvB, System.Math.Max(tolerance, overlap)))
            {
                isections = Intersection.CurveCurve(crvA, crvB, tolerance, overlap);
                return isections.Count > 0;
            }

            // A rejected pair gives a null isections. A pair that passes the filter but yields no
            // events returns false with a non-null, empty collection, so callers should test the
            // bool rather than the collection.
            isections = null;
            return false;
        }

        public static bool CurveCurve(Curve crvA, Curve crvB, out CurveIntersections isections, double tolerance = 0.01)
        {
            return CurveCurve(crvA, crvB, tolerance, tolerance, out isections);
        }

        /// <summary>
        /// Checks whether two bounding boxes overlap in X and Y,
        /// after inflating the second box by the tolerance.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        private static bool BoxesIntersect(BoundingBox a, BoundingBox b, double tolerance = 0.01)
        {
            // adjust second box to work within new boundaries
            b.Inflate(tolerance, tolerance, 0);

            // Check to see if any sides cross
            if (a.Max.X < b.Min.X)
                return false;
            if (a.Min.X > b.Max.X)
                return false;
            if (a.Max.Y < b.Min.Y)
                return false;
            if (a.Min.Y > b.Max.Y)
                return false;

            // b is a struct passed by value, so the Inflate above changes only this copy. Z is
            // neither inflated nor compared, so boxes apart in Z still pass. Example: a spans X 0
            // to 1 and b spans X 1.005 to 2 with tolerance 0.01; b's Min.X becomes 0.995, so with
            // Y overlapping the result is true.
            return true;
        }

        public static IntersectionEvent GetClosestIntersection(Curve crvA, Curve crvB, double targetAParam, double tolerance = 0.01)
        {
            CurveIntersections isect;
            // When both arguments are the same curve, self-intersections come from CurveSelf.
            // Otherwise CurveCurve may leave isect null, which the check below covers.
            if (crvA != crvB)
            {
                CurveCurve(crvA, crvB, tolerance, tolerance, out isect);
            }
            else
            {
                isect = Intersection.CurveSelf(crvA, tolerance);
            }

            // -1 marks that no event has been kept yet, since every real distance is zero or more.
            double minDist = -1;
            IntersectionEvent currEvent = null;
            if (isect == null || isect.Count == 0)
            {
                return null;
            }

            // Keeps the event whose ParameterA is nearest targetAParam, and strict < keeps the
            // earlier one on ties. Example: events at 0.2 and 0.7 with a target of 0.5 give
            // distances 0.3 and 0.2, so the 0.7 event wins.
            foreach (IntersectionEvent ie in isect)
            {
                var test = System.Math.Abs(ie.ParameterA - targetAParam);
                if ((minDist < 0) || test < minDist)
                {
                    currEvent = ie;
                    minDist = test;
                }
            }

            return currEvent;
        }

        /// <summary>
        /// Get the index of the intersection in our polylines closest to parameter B
        /// </summary>
        /// <param name="crvA"></param>
        /// <param name="crvB"></param>
        /// <param name="targetIsection"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        public static int GetIntersectionIndex(Curve crvA, Curve crvB, double targetAParam, double tolerance = 0.01)
        {
            // Unlike GetClosestIntersection, a curve passed twice goes through CurveCurve, not
            // CurveSelf. -1 means the boxes were apart or no event was found.
            if (!CurveCurve(crvA, crvB, tolerance, tolerance, out var isect))
            {
                return -1;
            }
            double minDist = -1;
            int currEvent = -1;
            for (int i = 0; i < isect.Count; i++)
            {
                var test = System.Math.Abs(isect[i].ParameterA - targetAParam);
                if ((minDist < 0) || test < minDist)
                {
                    currEvent = i;
                    minDist = test;
                }
            }

            return currEvent;
        }

        public static bool UpdateIsect(Curve crv1, Curve crv2, Point3d point, out int isectIdx)
        {
            double paramA = 0;
            // The parameter on crv1 nearest the point becomes the target, with the default 0.01
            // tolerance.
            crv1.ClosestPoint(point, out paramA);
            var idx = FastIntersection.GetIntersectionIndex(crv1, crv2, paramA);
            if (idx != -1)
            {
                isectIdx = idx;
                return true;
            }

            isectIdx = -1;
            return false;
        }

        public static IntersectionEvent GetNumberIntersection(Curve curveA, Curve curveB, int index, double tolerance = 0.01)
        {
            if (!FastIntersection.CurveCurve(curveA, curveB, tolerance, tolerance, out var isect))
            {
                return null;
            }

            // The index is clamped rather than rejected: with three events, index 5 returns the
            // last event and -2 returns the first.
            if (index >= 0 && index < isect.Count)
            {
                return isect[index];
            }
            else if (index >= isect.Count)
            {
                return isect[isect.Count - 1];
            }
            else if (index < 0 && isect.Count > 0)
            {
                return isect[0];
            }

            return null;
        }

        /// <summary>
        /// Find the index of the point on curveB that is closest to curveA
        /// </summary>
        /// <param name="isections"></param>
        /// <returns></returns>
        public static int FindClosestIntersectionIndex(CurveIntersections intersections, Point3d point)
        {
            // The first event seeds the minimum, so at least one event is expected. Only PointB,
            // on the second curve, is measured, and strict < keeps the earliest index on ties.
            var minDistPt = intersections[0].PointB;
            var minDist = minDistPt.DistanceTo(point);

            int minDistIdx = 0;
            for (int i = 0; i < intersections.Count; i++)
            {
                var currDist = intersections[i].PointB.DistanceTo(point);
                var currPt = intersections[i].PointB;
                if (currDist < minDist)
                {
                    minDist = currDist;
                    minDistPt = currPt;
                    minDistIdx = i;
                }
            }

            return minDistIdx;
        }
    }
}
