/*
 * Static geometry helpers for nesting polygons: bounding boxes, rotation, point-in-polygon and
 * segment tests, distances and signed area. Points come either as SvgPoint (read from NFP
 * polygons) or as System.Drawing PointF with float coordinates. Several tests exist once per point
 * type with the same logic. DoSegmentsIntersect calls the PointF IsPointOnSegment to detect
 * endpoint contact before it solves line equations. FindMinDistanceSegmentOnPolyBorder builds on
 * DistToSegment. No mutable state is shared, and each method works only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace DeepNestLib
{
    public static class GeometryUtil
    {
        /// <summary>
        /// Default tolerance for _almostEqual: differences below one billionth count as equal.
        /// </summary>
        const double Tolerance = 0.000_000_001;

        /// <summary>
        /// Compares squared lengths, so no square root is needed; the test is strict, so points
        /// exactly distance apart return false.
        /// </summary>
        public static bool _withinDistance(SvgPoint p1, SvgPoint p2, double distance)
        {
            var dx = p1.X - p2.X;
            var dy = p1.Y - p2.Y;

            return dx * dx + dy * dy < distance * distance;
        }

        public static double Distance(System.Drawing.PointF p1, System.Drawing.PointF p2)
        {
            // The differences are computed in float; only the square root is taken in double.
            float dx = p1.X - p2.X;
            float dy = p1.Y - p2.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        public static PolygonBounds getPolygonBounds(NFP _polygon)
        {
            return getPolygonBounds(_polygon.GetPoints());
        }

        public static PolygonBounds getPolygonBounds(IEnumerable<SvgPoint> polygon)
        {
            return getPolygonBounds(polygon.ToArray());
        }

        /// <summary>
        /// Every public overload ends here; null or fewer than three points throws
        /// ArgumentException. Min and max start at the first point and are widened in one pass; the
        /// else-if is enough because a value above xmax cannot also be below xmin. Example:
        /// (0,0),(4,1),(2,5) gives x 0, y 0, width 4, height 5.
        /// </summary>
        static PolygonBounds getPolygonBounds(SvgPoint[] polygon)
        {
            if (polygon == null || polygon.Length < 3)
            {
                throw new ArgumentException("null");
            }

            double xmin = polygon[0].X;
            double xmax = polygon[0].X;
            double ymin = polygon[0].Y;
            double ymax = polygon[0].Y;
            
            for (int i = 1; i < polygon.Length; i++)
            {
                if (polygon[i].X > xmax)
                {
                    xmax = polygon[i].X;
                }
                else if (polygon[i].X < xmin)
                {
                    xmin = polygon[i].X;
                }

                if (polygon[i].Y > ymax)
                {
                    ymax = polygon[i].Y;
                }
                else if (polygon[i].Y < ymin)
                {
                    ymin = polygon[i].Y;
                }
            }

            double width = xmax - xmin;
            double height = ymax - ymin;

            return new PolygonBounds(xmin, ymin, width, height);
        }

        public static PolygonBounds getPolygonBounds(PointF[] points)
        {
            // Converts each PointF to an SvgPoint lazily; the overload above materialises the
            // sequence with ToArray.
            IEnumerable<SvgPoint> svgPoints = points.Select(pt => new SvgPoint(pt.X, pt.Y));
            return getPolygonBounds(svgPoints);
        }

        /// <summary>
        /// The angle is in radians and goes straight into Math.Cos and Math.Sin, and each rotated
        /// coordinate is cast to float. The new polygon gets the rotated points and the input's
        /// Mirrored flag.
        /// </summary>
        public static NFP rotatePolygon(NFP polygon, float angle)
        {
            List<SvgPoint> rotated = new List<SvgPoint>();
            for (int i = 0; i < polygon.Length; i++)
            {
                var x = polygon[i].X;
                var y = polygon[i].Y;
                var x1 = (float)(x * Math.Cos(angle) - y * Math.Sin(angle));
                var y1 = (float)(x * Math.Sin(angle) + y * Math.Cos(angle));

                rotated.Add(new SvgPoint(x1, y1));
            }

            NFP result = new NFP
            {
                Points = rotated,
                Mirrored = polygon.Mirrored,
            };

            return result;
        }

        /// <summary>
        /// Converts degrees to radians and rotates each point about the origin with the standard 2D
        /// rotation matrix. Children are rotated recursively by the same angle, so holes stay
        /// aligned with the outline; the new polygon receives points and children. Example: (1,0)
        /// at 90 degrees becomes approximately (0,1).
        /// </summary>
        public static NFP RotatePolygon(NFP polygon, float degrees)
        {
            var rotated = new NFP();
            double angle = degrees * Math.PI / 180;

            List<SvgPoint> rotPts = new List<SvgPoint>();
            for (int i = 0; i < polygon.Length; i++)
            {
                var x = polygon[i].X;
                var y = polygon[i].Y;
                var x1 = x * Math.Cos(angle) - y * Math.Sin(angle);
                var y1 = x * Math.Sin(angle) + y * Math.Cos(angle);

                rotPts.Add(new SvgPoint(x1, y1));
            }
            rotated.Points = rotPts;

            if (polygon.Children != null && polygon.Children.Count > 0)
            {
                rotated.Children = new List<NFP>();
                for (int i = 0; i < polygon.Children.Count; i++)
                {
                    rotated.Children.Add(RotatePolygon(polygon.Children[i], degrees));
                }
            }

            return rotated;
        }

        /// <summary>
        /// Tries whole-degree rotations from 0 to 89 and returns the angle whose axis-aligned box
        /// has the smallest area; minBox receives that box. Ninety degrees suffice because a
        /// further quarter turn only swaps the box's width and height. The strict comparison keeps
        /// the earliest angle on ties.
        /// </summary>
        public static int GetMinimumBoundingBoxRotation(NFP poly, out SvgPoint[] minBox)
        {
            minBox = new SvgPoint[3];
            double minArea = Double.MaxValue;
            int rotationStep = 1;
            int rotation = 0;

            for (int angle = 0; angle < 90; angle += rotationStep)
            {
                NFP rotatedCand = RotatePolygon(poly, angle);
                SvgPoint[] box = new NFP() { Points = rotatedCand.GetPoints() }.BoundingBox();
                // Area from the differences between box[0] and box[2]; Abs keeps it positive
                // whatever their order.
                double area = Math.Abs((box[2].X - box[0].X) * (box[2].Y - box[0].Y));
                if (area < minArea)
                {
                    rotation = angle;
                    minArea = area;
                    minBox = box;
                }
            }

            return rotation;
        }

        public static SvgPoint[] GetUnionBoundingBox(List<NFP> polys)
        {
            // Pools the points of every polygon into one NFPBase so that a single BoundingBox call
            // covers them all.
            var allPoints = new List<SvgPoint>();
            foreach (var poly in polys)
            {
                allPoints.AddRange(poly.GetPoints());
            }

            WelroNor.NFPBase nfp = new WelroNor.NFPBase() { Points = allPoints};
            return nfp.BoundingBox();
        }

        public static bool IsInsideSheet(PointF ptA, double width, double height)
        {
            // Bounds are inclusive: a point lying exactly on a sheet edge counts as inside.
            if (ptA.X < 0 || ptA.X > width || ptA.Y < 0 || ptA.Y > height)
                return false;
            return true;
        }

        /// <summary>
        /// Even-odd ray casting: for each edge that straddles the point's Y, the crossing X is
        /// computed, and the result flips when that X lies left of the point. Example: square
        /// (0,0),(10,0),(10,10),(0,10) and point (5,5): only the edges at x=10 and x=0 straddle
        /// y=5, only x=0 is to the left, so one flip gives true.
        /// </summary>
        public static bool IsInsidePolygon(PointF[] sndPath, PointF fstPt)
        {
            bool result = false;

            int j = sndPath.Length - 1;
            for (int i = 0; i < sndPath.Length; i++)
            {
                // The half-open test (< on one end, >= on the other) counts a vertex lying exactly
                // at the point's height once. It also guarantees the two Y values differ, so the
                // division below never divides by zero.
                if ((sndPath[i].Y < fstPt.Y && sndPath[j].Y >= fstPt.Y) ||
                    (sndPath[j].Y < fstPt.Y && sndPath[i].Y >= fstPt.Y))
                {
                    double interX = sndPath[i].X + (fstPt.Y - sndPath[i].Y) / (sndPath[j].Y - sndPath[i].Y) * (sndPath[j].X - sndPath[i].X);
                    if (interX < fstPt.X) result = !result;
                }
                // j trails i, so the first edge examined is the closing edge from the last vertex
                // to the first.
                j = i;
            }

            return result;
        }

        /// <summary>
        /// Endpoint contact is tested first and returns the touching endpoint itself. Otherwise
        /// both segments are extended to lines y = kx + b and intersected, and the crossing is
        /// accepted only if it lies within both segments' coordinate ranges widened by tol.
        /// </summary>
        public static bool DoSegmentsIntersect(PointF ptA, PointF ptB, PointF ptC, PointF ptD, out PointF intersection, double tol = 0.001)
        {
            // CASE 0: same segment
            if (IsPointOnSegment(ptA, ptC, ptD, tol))
            {
                intersection = ptA;
                return true;
            }
            if (IsPointOnSegment(ptB, ptC, ptD, tol))
            {
                intersection = ptB;
                return true;
            }

            // CASE 1: end points connected
            if (IsPointOnSegment(ptC, ptA, ptB, tol))
            {
                intersection = ptC; return true;
            }
            if (IsPointOnSegment(ptD, ptA, ptB, tol))
            {
                intersection = ptD; return true;
            }


            // CASE 2: find actual intersection point
            double k1;
            // A vertical segment gets slope 1e10 so the line equations below stay finite.
            if (ptB.X - ptA.X != 0)
                k1 = (ptB.Y - ptA.Y) / (ptB.X - ptA.X);
            else
                k1 = 1e10;

            double k2;
            if (ptD.X - ptC.X != 0)
                k2 = (ptD.Y - ptC.Y) / (ptD.X - ptC.X);
            else
                k2 = 1e10;

            double k1_2 = k1;
            double k2_2 = k2;

            double p1_y = -1;
            double p2_y = -1;

            double t1_x = ptA.X;
            double t1_y = ptA.Y;
            double t2_x = ptC.X;
            double t2_y = ptC.Y;

            double b1 = t1_y - k1_2 * t1_x;
            double b2 = t2_y - k2_2 * t2_x;
            // With p1_y and p2_y fixed at -1, this is k2 - k1, so equal slopes (parallel or
            // collinear lines) report no intersection.
            double coeffDet = k1_2 * p2_y - p1_y * k2_2;

            if (coeffDet == 0)
            {
                intersection = PointF.Empty;
                return false;
            }

            double coeffDetInv = 1 / coeffDet;
            // Solves k1·x + b1 = k2·x + b2. Example: A(0,0) B(2,2) and C(0,2) D(2,0) give k1=1,
            // b1=0, k2=-1, b2=2 and coeffDet=-2, so x=1 and y=1.
            double x = (p1_y * b2 - p2_y * b1) * coeffDetInv;
            double y = (k2_2 * b1 - k1_2 * b2) * coeffDetInv;

            // if line1 is a segment and line2 is infinite, they intersect if:
            // if line2 is a segment and line1 is infinite, they intersect if:
            // if both lines are segments, they intersect if both of the above are true
            float minX1 = ptA.X;
            float maxX1 = ptB.X;
            if (ptA.X > ptB.X)
            {
                minX1 = ptB.X;
                maxX1 = ptA.X;
            }
            float minY1 = ptA.Y;
            float maxY1 = ptB.Y;
            if (ptA.Y > ptB.Y)
            {
                minY1 = ptB.Y;
                maxY1 = ptA.Y;
            }

            // tol widens the ranges so that a crossing at a segment end still passes despite float
            // rounding. The same holds along a vertical or horizontal segment, whose range is a
            // single value.
            if (x < maxX1 + tol && x + tol > minX1 && y < maxY1 + tol && y + tol > minY1)
            {
                float minX2 = ptC.X;
                float maxX2 = ptD.X;
                if (ptC.X > ptD.X)
                {
                    minX2 = ptD.X;
                    maxX2 = ptC.X;
                }
                float minY2 = ptC.Y;
                float maxY2 = ptD.Y;
                if (ptC.Y > ptD.Y)
                {
                    minY2 = ptD.Y;
                    maxY2 = ptC.Y;
                }

                if (x < maxX2 + tol && x + tol > minX2 && y < maxY2 + tol && y + tol > minY2)
                {
                    intersection = new PointF((float)x, (float)y);
                    return true;
                }
            }
            intersection = PointF.Empty;
            return false;
        }

        /// <summary>
        /// Returns true within tol of either endpoint. Otherwise a segment shorter than tol
        /// rejects, the cross product of (point - start) and (end - start) must not exceed tol, and
        /// the point must fall inside the segment's range along its longer axis. Since the cross
        /// product equals perpendicular distance times segment length, the allowed sideways offset
        /// is tol divided by the length: 0.0005 for a length-100 segment at the default tol.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsPointOnSegment(SvgPoint point, SvgPoint start, SvgPoint end, double tol = 0.05)
        {
            var dx = point.X - start.X;
            var dy = point.Y - start.Y;

            if (Math.Abs(dx) < tol && Math.Abs(dy) < tol)
            {
                return true;
            }

            if (Math.Abs(end.X - point.X) < tol && Math.Abs(end.Y - point.Y) < tol)
            {
                return true;
            }

            if (SvgPoint.SquaredDist(start, end) < tol * tol)
            {
                return false;
            }

            var dx1 = end.X - start.X;
            var dy1 = end.Y - start.Y;

            if (Math.Abs(dx * dy1 - dy * dx1) > tol)
            {
                return false;
            }

            // find if point is inside segment bounding box
            if (Math.Abs(dx1) >= Math.Abs(dy1))
            {
                // Checking only the dominant axis avoids a near-zero-width range on nearly
                // vertical or nearly horizontal segments.
                if (dx1 > 0)
                {
                    return start.X <= point.X + tol && point.X <= end.X + tol;
                }
                else
                {
                    return end.X <= point.X + tol && point.X <= start.X + tol;
                }
            }
            else
            {
                if (dy1 > 0)
                {
                    return start.Y <= point.Y + tol && point.Y <= end.Y + tol;
                }
                else
                {
                    return end.Y <= point.Y + tol && point.Y <= start.Y + tol;
                }
            }
        }

        /// <summary>
        /// Projects the point onto the segment with the parameter t clamped to [0,1], so points
        /// beyond an end measure to that end; projPoint receives the nearest point. A zero-length
        /// segment returns the distance to lineS and leaves projPoint equal to the input point.
        /// Example: segment (0,0)-(10,0) and point (15,3): t=1.5 clamps to 1, the projection is
        /// (10,0) and the distance is about 5.83.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double DistToSegment(PointF point, PointF lineS, PointF lineE, out PointF projPoint)
        {
            projPoint = point;

            float dx = lineE.X - lineS.X;
            float dy = lineE.Y - lineS.Y;

            float sqr2 = dx * dx + dy * dy;
            if (sqr2 == 0)
            {
                return point.DistanceTo(lineS);
            }

            float t = ((point.X - lineS.X) * dx + (point.Y - lineS.Y) * dy) / sqr2;
            t = Math.Max(0, Math.Min(1, t));

            projPoint = new PointF(lineS.X + t * dx, lineS.Y + t * dy);            
            return point.DistanceTo(projPoint);
        }

        /// <summary>
        /// Finds the border edge nearest to the point; prevIndex is that edge's start vertex, and
        /// Count-1 means the closing edge back to vertex 0. Returns false for an empty polygon or
        /// when the nearest distance exceeds distTol; in the latter case the out values from the
        /// search are still set. Ties keep the earliest edge.
        /// </summary>
        public static bool FindMinDistanceSegmentOnPolyBorder(PointF point, List<PointF> poly, out int prevIndex, out PointF projectionPoint, double distTol = 5)
        {
            prevIndex = 0;
            projectionPoint = new PointF();
            if (poly.Count == 0)
            {
                return false;
            }

            double minDist = double.MaxValue;
            // A copy with the first point appended closes the ring without changing the caller's
            // list.
            var flatPoly = new List<PointF>(poly);
            flatPoly.Add(poly[0]);

            // pointerInside check for each segment
            for (int i = 0; i < (flatPoly.Count - 1); i++)
            {
                var dist = DistToSegment(point, flatPoly[i], flatPoly[i + 1], out var proj);
                if (dist < minDist)
                {
                    minDist = dist;
                    projectionPoint = proj;
                    prevIndex = i;
                }
            }

            if (minDist > distTol)
                return false;
            return true;
        }

        /// <summary>
        /// Same rules as the SvgPoint overload, computed in float.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsPointOnSegment(PointF point, PointF start, PointF end, double tol = 0.05)
        {
            float dx = point.X - start.X;
            float dy = point.Y - start.Y;

            if (Math.Abs(dx) < tol && Math.Abs(dy) < tol)
            {
                return true;
            }

            if (Math.Abs(end.X - point.X) < tol && Math.Abs(end.Y - point.Y) < tol)
            {
                return true;
            }

            if (start.SquareDistanceTo(end) < tol * tol)
            {
                return false;
            }

            float dx1 = end.X - start.X;
            float dy1 = end.Y - start.Y;

            if (Math.Abs(dx * dy1 - dy * dx1) > tol)
            {
                return false;
            }

            // find if point is inside segment bounding box
            if (Math.Abs(dx1) >= Math.Abs(dy1))
            {
                if (dx1 > 0)
                {
                    return start.X <= point.X + tol && point.X <= end.X + tol;
                }
                else
                {
                    return end.X <= point.X + tol && point.X <= start.X + tol;
                }
            }
            else
            {
                if (dy1 > 0)
                {
                    return start.Y <= point.Y + tol && point.Y <= end.Y + tol;
                }
                else
                {
                    return end.Y <= point.Y + tol && point.Y <= start.Y + tol;
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double DistanceTo(this PointF self, PointF other)
        {
            float dx = other.X - self.X;
            float dy = other.Y - self.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Skips the square root; IsPointOnSegment compares it against tol squared for the
        /// degenerate-segment test.
        /// </summary>
        public static double SquareDistanceTo(this PointF self, PointF other)
        {
            float dx = other.X - self.X;
            float dy = other.Y - self.Y;
            return dx * dx + dy * dy;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double DistanceTo(this PointF self, double x, double y)
        {
            double dx = x - self.X;
            double dy = y - self.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool EpsilonEquals(double a, double b, double tolerance)
        {
            // Comparing squares matches |a - b| < tolerance for a non-negative tolerance without
            // calling Math.Abs.
            return (a - b) * (a - b) < tolerance * tolerance;
        }

        public static bool _almostEqual(double a, double b, double tolerance = Tolerance)
        {
            // Strict, so a difference exactly equal to the tolerance does not count as equal.
            return Math.Abs(a - b) < tolerance;
        }

        /// <summary>
        /// Shoelace sum over edges from j to i, with j starting at the last vertex; the sign
        /// follows the winding. Example: (0,0),(1,0),(1,1),(0,1) sums to -2 and gives -1, so this
        /// counter-clockwise order (y up) is negative. An empty polygon returns 0.
        /// </summary>
        public static double PolygonArea(NFP polygon)
        {
            double area = 0;
            int i = 0;
            int j = polygon.Length - 1;
            while (i < polygon.Length)
            {                
                area += (polygon[j].X + polygon[i].X) * (polygon[j].Y - polygon[i].Y);
                j = i++;
            }
            return 0.5 * area;
        }
    }

    /// <summary>
    /// Axis-aligned box: x and y hold the minimum corner, width and height the extents.
    /// </summary>
    public class PolygonBounds
    {
        public double x;
        public double y;
        public double width;
        public double height;

        public PolygonBounds(double _x, double _y, double _w, double _h)
        {
            x = _x;
            y = _y;
            width = _w;
            height = _h;
        }
    }
}
