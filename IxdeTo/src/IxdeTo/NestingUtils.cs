/*
 * Builds the outline of a pattern part for nesting and turns it into a DeepNest polygon. The
 * outline is the part's external boundary, or else its largest-area boundary. It can be offset
 * outward by the part's allowance property. The polygon comes from flattening each curve segment
 * into polyline points and simplifying them by a tolerance tied to curve length. Each vertex is
 * then moved toward where neighbouring tangents meet, so edges hug the curve from outside, and
 * near-duplicate consecutive points are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeepNestLib;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using IxdeTo.Parts;

namespace IxdeTo
{
    public class NestingUtils
    {
        /// <summary>
        /// Sets noAllCurve before any other check, so the caller gets the bare outline even when
        /// the part is not a PatternPart. Returns the unoffset outline when the allowance property
        /// is absent, does not parse (the NaN default) or is negative; otherwise offsets it with
        /// Point3d.Unset so ApplyAllowance picks an outside point.
        /// </summary>
        public static Curve GetNestCurve(PartManager manager, string name, string size, out Curve noAllCurve)
        {
            noAllCurve = GetNoAllowanceCurve(manager, name, size);
            if (noAllCurve == null)
                return null;
            var patternPart = manager.Get(name) as PatternPart;
            if (patternPart == null)
                return null;
            if (!patternPart.Properties.HasProperty(IxdeTo.Parts.PatternPart.AllowancePropName))
            {
                return noAllCurve;
            }
            var allowance = patternPart.Properties[PatternPart.AllowancePropName].ToDouble(double.NaN);
            if (double.IsNaN(allowance) || allowance < 0)
                return noAllCurve;
            return ApplyAllowance(noAllCurve, allowance, Point3d.Unset);
        }

        /// <summary>
        /// Returns a single curve in every case: the first smooth-cornered offset, else the first
        /// sharp-cornered offset, else the input unchanged. Offsets are computed in the world XY
        /// plane via the +Z normal, and tol is passed as the offset tolerance.
        /// </summary>
        public static Curve ApplyAllowance(Curve curve, double allowance, Point3d givenPoint, double correctCurveLen = 0, double tol = 0.1)
        {
            if (double.IsNaN(allowance) || allowance < 0)
                return curve;
            Point3d pointInCurve;
            if (givenPoint != Point3d.Unset)
            {
                pointInCurve = givenPoint;
            }
            else
            {
                // With no given side point, a point well outside the curve is used so the offset
                // grows outward. For example, a box diagonal of (10,5,0) and an end point at (0,0)
                // give the point (20,10).
                var bbox = curve.GetBoundingBox(false);
                pointInCurve = curve.PointAtEnd + 2 * bbox.Diagonal;
            }

            var offsets = curve.Offset(pointInCurve, new Vector3d(0, 0, 1), allowance, tol, CurveOffsetCornerStyle.Smooth);
            if (offsets != null && offsets.Length > 0)
            {
                return offsets[0];
            }
            else
            {
                var offsetsSharp = curve.Offset(pointInCurve, new Vector3d(0, 0, 1), allowance, tol, CurveOffsetCornerStyle.None);
                if (offsetsSharp != null && offsetsSharp.Length > 0)
                    return offsetsSharp[0];
            }
            return curve;
        }

        /// <summary>
        /// Passes size through to the cached boundary curve lookup. A found boundary whose area is
        /// zero counts as no boundary: a message is logged and null returned.
        /// </summary>
        public static Curve GetNoAllowanceCurve(PartManager manager,  string partName, string size ="")
        {
            var patternPart = manager.Get(partName) as PatternPart;
            if (patternPart == null)
                return null;
            var boundaryNode = patternPart.GetExternalBoundary();
            double area = 0;
            if (boundaryNode != null)
            {
                area = MathHelper.CurveArea(boundaryNode.GetCachedCurve(size));
            }
            else
            {
                // No external boundary was marked, so the largest-area boundary wins; the strict
                // comparison keeps the first of equal areas.
                foreach (var boundary in patternPart.GetBoundaries())
                {
                    var bArea = MathHelper.CurveArea(boundary.GetCachedCurve(size));
                    if (bArea > area)
                    {
                        boundaryNode = boundary;
                        area = bArea;
                    }
                }
            }

            if (boundaryNode == null || area == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("No boundaries in selected part"));
                return null;
            }

            return boundaryNode.GetCachedCurve(size);
        }

        /// <summary>
        /// The result depends on the tolerances, the simplify step and FindCircumscribedPolygon,
        /// which needs the original curve to project points back onto it.
        /// </summary>
        public static NFP GetNFPFromCurve(Curve curve, int NFPpointsIdealLength = 100)
        {
            var nfp = new NFP();

            var curveLen = curve.GetLength();

            List<Curve> cs = new List<Curve>();
            var plc = curve as PolyCurve;
            if (plc != null)
            {
                // Each polycurve segment is flattened separately. Adjacent segments share
                // endpoints, so points repeat until RemoveDuplicates drops near-coincident
                // neighbours.
                cs = new List<Curve>(plc.Explode());
            }
            else
            {
                cs.Add(curve);
            }
            // Every tolerance is derived from the whole curve's length, not each segment's.
            var tols = new PolylineTolerances();
            var lenTol = tols.GetLenTolerance(curveLen);
            var angTol = tols.GetAngleTolerance(curveLen);
            var minLen = tols.GetMinSegmentLen(curveLen);
            var maxLen = tols.GetMaxSegmentLen(curveLen);

            foreach (var c in cs)
            {
                var polyline = c.ToPolyline(
                    lenTol,
                    angTol,
                    minLen,
                    maxLen);
                if (polyline != null)
                {
                    for (var i = 0; i < polyline.PointCount; i++)
                    {
                        var pt = polyline.Point(i);
                        nfp.AddPoint(ToSvgPoint(pt));
                    }
                }
                else
                {
                    // When flattening fails, only straight line segments still contribute, through
                    // their two endpoints; other segments add nothing.
                    var ls = c as LineCurve;
                    if (ls != null)
                    {
                        nfp.AddPoint(ToSvgPoint(ls.PointAtStart));
                        nfp.AddPoint(ToSvgPoint(ls.PointAtEnd));
                    }
                }
            }

            // Holds the curve length. A length of 500 with the default 100 ideal points gives a
            // simplify tolerance of 5.
            var area = curveLen;
            var simplifyDistanceTol = area / NFPpointsIdealLength;
            nfp = Simplify.SimplifyPolygon(nfp, simplifyDistanceTol);
            nfp = FindCircumscribedPolygon(nfp.GetPoints(), curve, simplifyDistanceTol);
            RemoveDuplicates(ref nfp);

            return nfp;
        }

        /// <summary>
        /// Each tolerance is a factor times the curve length, floored at a minimum. For length
        /// 1000: length tolerance max(0.1, 0.03) = 0.1, angle 0.2, minimum segment 0.2, maximum
        /// segment max(3000, 1000) = 3000. For length 100 the floors win: 0.03, 0.08, 0.08 and
        /// 1000.
        /// </summary>
        public class PolylineTolerances
        {
            const double LengthTolFactor = 0.0001;
            const double MinLenTol = 0.03;
            const double AngleTolFactor = 0.0002;
            const double MinAngleTol = 0.08;
            const double MinimumLenFactor = 0.0002;
            const double MinMinLen = 0.08;
            const double MaximumLenFactor = 3.0;
            const double MinMaxLen = 1000.0;

            public double GetLenTolerance(double len)
            {
                return Math.Max(LengthTolFactor * len, MinLenTol);
            }

            public double GetAngleTolerance(double len)
            {
                return Math.Max(AngleTolFactor * len, MinAngleTol);
            }
            public double GetMinSegmentLen(double len)
            {
                return Math.Max(MinimumLenFactor * len, MinMinLen);
            }
            public double GetMaxSegmentLen(double len)
            {
                return Math.Max(MaximumLenFactor * len, MinMaxLen);
            }
        }

        /// <summary>
        /// Compares each point with the next and removes the next when closer than tol. The index
        /// only advances when nothing was removed, so a run of close points collapses to its first
        /// point. The last point is not compared with the first.
        /// </summary>
        public static void RemoveDuplicates(ref NFP nfp, double tol = 0.01)
        {
            var i = 0;
            while (i < nfp.Length - 1)
            {
                if ((nfp[i + 1] - nfp[i]).Length < tol)
                    nfp.RemovePointAt(i + 1);
                else
                    i++;
            }
        }

        /// <summary>
        /// Drops Z; nesting works in the XY plane.
        /// </summary>
        public static SvgPoint ToSvgPoint(Point3d point3d)
        {
            return new SvgPoint(point3d.X, point3d.Y);
        }
        public static Point3d ToPoint3d(SvgPoint svgPoint)
        {
            return new Point3d(svgPoint.X, svgPoint.Y, 0);
        }

        /// <summary>
        /// Walks consecutive point pairs, wrapping the last to the first, and usually emits one
        /// vertex per pair. That vertex is where the tangent lines at both points meet, else the
        /// first point itself. Kink points are emitted as they are, and a closing copy of the first
        /// vertex is appended.
        /// </summary>
        private static NFP FindCircumscribedPolygon(List<SvgPoint> pointsOnCurve, Curve curve, double distanceTol = 2)
        {
            var nfp = new NFP();
            for (int i = 0; i < pointsOnCurve.Count; i++)
            {
                int j = i + 1;
                if (i == pointsOnCurve.Count - 1)
                {
                    j = 0;
                }
                var point1 = ToPoint3d(pointsOnCurve[i]);
                var t1 = 0.0;
                curve.ClosestPoint(point1, out t1);
                var point2 = ToPoint3d(pointsOnCurve[j]);
                var t2 = 0.0;
                curve.ClosestPoint(point2, out t2);

                var tangent1 = curve.TangentAt(t1);
                var tangent2 = curve.TangentAt(t2);
                // Tangents are ambiguous at a kink, so the point itself is kept. If the next point
                // is also a kink this pair adds nothing more; otherwise a second vertex may follow
                // for the same pair.
                if (IsKink(curve, t1))
                {
                    nfp.AddPoint(new SvgPoint(point1.X, point1.Y));
                    if (IsKink(curve, t2))
                        continue;
                }

                // Lines run five units either side of each point along the curve tangent.
                var lineLength = 5;
                var line1 = new Line(point1 - lineLength * tangent1, point1 + lineLength * tangent1);
                var line2 = new Line(point2 - lineLength * tangent2, point2 + lineLength * tangent2);

                var point = point1;
                var t3 = 0.0;
                var t4 = 0.0;
                if (Rhino.Geometry.Intersect.Intersection.LineLine(line1, line2, out t3, out t4))
                {
                    var point0pointAt = line1.PointAt(t3);
                    var t0 = 0.0;
                    curve.ClosestPoint(point0pointAt, out t0);
                    var point0 = curve.PointAt(t0);
                    var d1 = point0pointAt.DistanceTo(point0);
                    var d2 = point0pointAt.DistanceTo(point1);
                    // The tangent crossing is used only if it is within distanceTol of both the
                    // curve and point1 and is not inside the curve. This keeps vertices just
                    // outside the outline and rejects far-off crossings of nearly parallel
                    // tangents.
                    if ((d1 < distanceTol) && (d2 < distanceTol) && curve.Contains(point0pointAt, Plane.WorldXY) != PointContainment.Inside)
                    {
                        point = point0pointAt;
                    }
                }
                nfp.AddPoint(ToSvgPoint(point));
            }
            nfp.AddPoint(nfp[0]);
            return nfp;
        }

        /// <summary>
        /// Compares first derivatives taken from each side of param (index 1 is the first
        /// derivative); a difference longer than tol marks a kink. The derivatives are not
        /// normalised, so the test depends on the curve's parameter speed.
        /// </summary>
        private static bool IsKink(Curve curve, double param, double tol = 0.2)
        {
            var tan1 = curve.DerivativeAt(param, 1, CurveEvaluationSide.Above);
            var tan2 = curve.DerivativeAt(param, 1, CurveEvaluationSide.Below);
            if ((tan1[1] - tan2[1]).Length > tol)
                return true;
            return false;
        }
    }
}
