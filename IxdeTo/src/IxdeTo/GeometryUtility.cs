/*
 * Static helpers for Rhino curve work: trimming, splitting, joining, mirroring, extending, moving
 * seams, testing containment and direction, finding segment indices, and checking that curves lie
 * flat on the world XY plane at Z 0. Several helpers feed one another: JoinCurves backs
 * SpringCurves and GetPartializedCurve, CreateMirrorTransform backs both mirror methods,
 * RepairCurve backs SafeChangeClosedCurveSeam, IsCurveNonPlanar feeds ReplaceWithProjected, which
 * AlertIfNonPlanar calls per node, and GetSegmentByIndexOffset backs the adjacency lookups. Many
 * tolerances are fixed at 0.01. Failures are logged and answered with null, an empty result or the
 * unchanged input, depending on the method.
 */
using System;
using System.Runtime.CompilerServices;
using IxdeTo;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Runtime;
using System.Linq;
using System.Collections.Generic;

namespace IxdeTo
{
    public static class GeometryUtility
    {
        /// <summary>
        /// A curve parameter that stands for no bound (the host's unset value).
        /// </summary>
        public static readonly double LowestParameterValue = RhinoMath.UnsetValue;

        /// <summary>
        /// Cuts the curve at two parameters, moves only the piece before rotateEnd by the
        /// transform, keeps the piece after fixedEnd in place, and bridges the gap with a blend
        /// curve. Null comes back if reversal or joining fails.
        /// </summary>
        public static Curve SpringCurves(Curve targetCurve, double rotateEnd, double fixedEnd, Transform trafoToApply, bool duplicatePts)
        {
            NurbsCurve nurbsCrv = targetCurve.DuplicateCurve().ToNurbsCurve();
            Interval _domain = nurbsCrv.Domain;

            // When the ends come in reverse order, the curve is reversed and both parameters are
            // carried over as fractions measured from the old Max. Example: domain [0,10],
            // rotateEnd 8, fixedEnd 2 gives fractions 0.2 and 0.8, which are then placed on
            // whatever domain Reverse leaves, so rotateEnd now comes before fixedEnd.
            if (rotateEnd > fixedEnd)
            {
                if (!nurbsCrv.Reverse()) return null;
                rotateEnd = (_domain.Max - rotateEnd) / _domain.Length;
                fixedEnd = (_domain.Max - fixedEnd) / _domain.Length;

                var reversedDomain = nurbsCrv.Domain;
                rotateEnd = reversedDomain.Length * rotateEnd + reversedDomain.Min;
                fixedEnd = reversedDomain.Length * fixedEnd + reversedDomain.Min;
                _domain = reversedDomain;
            }

            var firstHalf = nurbsCrv.Trim(_domain.Min, rotateEnd);
            var secondHalf = nurbsCrv.Trim(fixedEnd, _domain.Max);

            var rotEndPt = nurbsCrv.PointAt(rotateEnd);
            var fixedEndPt = nurbsCrv.PointAt(fixedEnd);

            // Only the first piece is transformed, so the second piece anchors the result and the
            // blend absorbs the displacement.
            firstHalf.Transform(trafoToApply);

            // Curvature continuity makes the bridge match the curvature of both pieces where it
            // meets them.
            var bridgeCircleArc = Curve.CreateBlendCurve(firstHalf, secondHalf, BlendContinuity.Curvature);

            Curve[] joinedCurves = JoinCurves(
                new List<Curve> { firstHalf, bridgeCircleArc, secondHalf });

            if (joinedCurves == null || joinedCurves.Length < 1) return null;
            Curve transformedCrv = joinedCurves[0];

            // The joined curve is rebuilt as degree 3 with tangents preserved, using the source
            // control-point count, or twice that when duplicatePts is set, so the output has a
            // predictable point count.
            int numOfCrvPts = duplicatePts ? nurbsCrv.Points.Count * 2 : nurbsCrv.Points.Count;
            return transformedCrv.Rebuild(numOfCrvPts,3, true);
        }

        /// <summary>
        /// Signed angle from fst to snd: the unsigned angle, made negative unless the cross product
        /// points up in Z. Example: fst (1,0,0), snd (0,1,0) gives +π/2; swapped gives -π/2.
        /// Parallel vectors have cross Z of 0 and take the negative branch.
        /// </summary>
        public static double VectorAngle(Vector3d fst, Vector3d snd)
        {
            var cos = Vector3d.VectorAngle(fst, snd);
            var crossProduct = Vector3d.CrossProduct(fst, snd);
            return crossProduct.Z > 0 ? cos : -cos;
        }

        public static PolylineCurve CurveToPolyline(this Curve curve)
        {
            var polyline = curve.ToPolyline(0, 0, 0.04, 0.5, 0, 0.5, 1, 0, true);
            if (polyline == null)
            {
                // Fallback when ToPolyline yields nothing: samples the curve with a count equal to
                // its length converted to an integer, so a curve 12.6 units long gives 13.
                polyline = new PolylineCurve(MathHelper.Sample(curve, Convert.ToInt32(curve.GetLength())));
            }

            return polyline;
        }

        /// <summary>
        /// Works on a duplicate; if moving the seam fails, or leaves an invalid curve that
        /// RepairCurve cannot fix, the error is logged and the input curve itself is returned
        /// unchanged.
        /// </summary>
        internal static Curve SafeChangeClosedCurveSeam(this Curve crv, double newStartT)
        {
            var duplicate = crv.DuplicateCurve();
            if (duplicate.ChangeClosedCurveSeam(newStartT))
            {
                if (!duplicate.IsValid)
                {
                    duplicate = RepairCurve(duplicate);
                    if (!duplicate.IsValid)
                    {
                        Logger.Error("Couldn't move closed curve seam");
                        duplicate = crv;
                    }
                }
            }
            else
            {
                Logger.Error("Couldn't move closed curve seam");
                duplicate = crv;
            }

            return duplicate;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static Curve RepairCurve(Curve curve)
        {
            // An invalid curve is broken into its segments and rejoined; if the join produces
            // several pieces, only the first is returned, after a warning.
            if (curve.IsValid) return curve;
            var curves = Curve.JoinCurves(curve.DuplicateSegments());
            if (curves.Length > 1) Logger.Warning("More than one curve generated while reparing");
            return curves[0];
        }

        public static NurbsCurve CurveToBezier(Curve crv)
        {
            NurbsCurve nurbs = crv.ToNurbsCurve();
            // Splits the NURBS into Bezier spans; the true argument sets the end weights to one.
            nurbs.MakePiecewiseBezier(true);
            return nurbs;
        }
        
        /// <summary>
        /// True only when snd's start point lies strictly inside fst on world XY and every
        /// intersection between them is an overlap; a single crossing or touching point means
        /// false.
        /// </summary>
        public static bool CurveContained(Curve fst, Curve snd)
        {
            var containPtA = fst.Contains(snd.PointAtStart, Plane.WorldXY, 0.01);
            if (containPtA != PointContainment.Inside) return false;
            var x = Intersection.CurveCurve(fst, snd, 0.01, 0.01);
            if (x.Count > 0)
            {
                foreach (var i in x)
                {
                    if (!i.IsOverlap) return false;
                    
                }
            }

            return true;
        }

        /// <summary>
        /// True when either end of snd is inside fst; otherwise the answer depends on how the ends
        /// sit relative to fst.
        /// </summary>
        public static bool CurveContainsPartially(Curve fst, Curve snd)
        {
            var containPtA = fst.Contains(snd.PointAtStart, Plane.WorldXY, 0.01);
            var containPtB = fst.Contains(snd.PointAtEnd, Plane.WorldXY, 0.01);
            if (containPtA == PointContainment.Inside || containPtB == PointContainment.Inside)
                return true;
            var x = Intersection.CurveCurve(fst, snd, 0.01, 0.01);
            // With both ends outside, more than one intersection event means snd enters and leaves
            // fst. Example: a chord across a circle gives 2 events and true; a tangent touch gives
            // 1 and false.
            if (containPtA == PointContainment.Outside && containPtB == PointContainment.Outside)
            {
                if (x.Count > 1) return true;
            }
            else if (containPtA == PointContainment.Coincident && containPtB == PointContainment.Coincident)
            {
                if (x.Count > 0) return true;
                var containPtMid = fst.Contains(snd.PointAt(snd.Domain.Mid), Plane.WorldXY, 0.01);
                if (containPtMid == PointContainment.Inside) return true;
            }

            return false;
        }

        /// <summary>
        /// Parameter at the given arc length; when the lookup fails or lands outside the domain,
        /// the domain start is returned, or the end if clipToMax is set.
        /// </summary>
        public static double GetLengthParameter(Curve crv, double length, bool clipToMax = false)
        {
            if (!crv.LengthParameter(length, out var t) || !crv.Domain.IncludesParameter(t))
            {
                t = clipToMax ? crv.Domain.Max : crv.Domain.Min;
            }

            return t;
        }
        
        public static Curve GetPartializedCurve(Curve fullCrv, double firstParam, double secondParam)
        {
            Curve trimmedCurve = null;
            
            // A closed curve with firstParam after secondParam is read as wrapping past the seam.
            // Example: domain [0,10], 8 then 2 gives pieces [8,10] and [0,2], joined with their
            // direction kept.
            if (fullCrv.IsClosed && firstParam > secondParam)
            {
                //GA-1476: we cannot callchange start point on closed curve
                //curve was closed, so we take first part from start-> end
                var outerDomain = fullCrv.Domain;
                var firstTrimCurve = fullCrv.Trim(firstParam, outerDomain.Max);
                //then we need to trim from start -> rotateTo
                var secondTrimCurve = fullCrv.Trim(outerDomain.Min, secondParam);
                //I really can join segments but I do it just because in future we will need to implement this case correctly
                if (firstTrimCurve == null) trimmedCurve = secondTrimCurve;
                else if (secondTrimCurve == null) trimmedCurve = firstTrimCurve;
                else
                {
                    var joinedCurvesSecond = JoinCurves(
                        new List<Curve> {firstTrimCurve, secondTrimCurve}, 0.01, true);
                    if (joinedCurvesSecond == null || joinedCurvesSecond.Length < 1) return null;
                    trimmedCurve = joinedCurvesSecond[0];
                }
            }
            else
            {
                // On open curves, or when the order is already ascending, the bounds are swapped
                // into ascending order and the span between them is trimmed.
                if (firstParam > secondParam) Utility.Swap(ref firstParam, ref secondParam);
                trimmedCurve = fullCrv.Trim(firstParam, secondParam);
            }

            // A failed trim logs an error and falls back to the whole input curve rather than
            // null.
            if (trimmedCurve == null)
            {
                Logger.Error("Partialization failed, no curve generated from trim");
                return fullCrv;
            }

            return trimmedCurve;
        }

        /// <summary>
        /// Mirrors across the vertical plane through the line: the plane passes through the line's
        /// start, and its normal is the line direction crossed with Z. A non-linear curve only
        /// prints a message; its start-to-end chord is used anyway.
        /// </summary>
        public static Transform CreateMirrorTransform(Curve mirrorLine)
        {
            if (!mirrorLine.IsLinear(0.01))
                RhinoApp.WriteLine(I18n.Tr("Mirror line should be a line, not a curve"));
            var mirrorVector = mirrorLine.PointAtEnd - mirrorLine.PointAtStart;
            mirrorVector = Vector3d.CrossProduct(mirrorVector, Vector3d.ZAxis);
            mirrorVector.Unitize();
            return Transform.Mirror(mirrorLine.PointAtStart, mirrorVector);
        }
        
        public static Circle CreateMirroredCircle(Circle circleToMirror, Curve mirrorLine)
        {
            var mirrorTransform = CreateMirrorTransform(mirrorLine);
            // Circle is a value type, so the transform acts on the local copy that is returned; on
            // failure that copy is returned as it was, after a logged error.
            var mirroringSucceed = circleToMirror.Transform(mirrorTransform);
            if (!mirroringSucceed) Logger.Error("Cannot mirror circle");
            return circleToMirror;
        }

        public static Curve CreateMirroredCurve(Curve lineToMirror, Curve mirrorLine)
        {
            var duplicate = lineToMirror.DuplicateCurve();
            var mirrorTransform = CreateMirrorTransform(mirrorLine);
            var success = duplicate.Transform(mirrorTransform);
            if (!success)
            {
                Logger.Error("Cannot mirror curve");
                return null;
            }

            return duplicate;
        }

        /// <summary>
        /// An empty list, or one containing any null, gives an empty array; a single curve gives a
        /// shallow duplicate; two or more go to Curve.JoinCurves with the given tolerance and
        /// direction flag.
        /// </summary>
        public static Curve[] JoinCurves(this List<Curve> curves, double tolerance = 0.01, bool keepDirection = false)
        {
            if (curves.Count == 0) return new Curve[0];
            foreach (var curve in curves)
            {
                if(curve == null) return new Curve[0];
            }
            if (curves.Count == 1) return new[] {curves[0].DuplicateShallow() as Curve};
            return Curve.JoinCurves(curves, tolerance, keepDirection);
        }
        public static List<Curve> Split(Curve src, IEnumerable<double> paramEnum)
        {
            // directly return a List instead of converting to array first
            var param = new List<double>(paramEnum);
            var results = new List<Curve>(param.Count + 1);
            // Open curves are split in one call; a null result leaves the list empty.
            if (!src.IsClosed)
            {
                // Split方法可以减少Trim产生的计算量
                var curves = src.Split(param);
                if (curves != null)
                {
                    results = new List<Curve>(curves);
                }
            }
            else
            {
                // Closed curves are trimmed between successive parameters, from domain start to
                // end. Example: domain [0,10], params {2,5} gives [0,2], [2,5] and [5,10]. Failed
                // trims are skipped, so fewer than param.Count + 1 pieces can come back.
                for (int i = 0; i <= param.Count; i++)
                {
                    double start = i == 0 ? src.Domain.T0 : param[i - 1];
                    double end = i == param.Count ? src.Domain.T1 : param[i];
                    var c = src.Trim(start, end);
                    if (c != null) results.Add(c);
                }
            }

            return results;
        }

        /// <summary>
        /// Rewrites a transform built around the geometry's bounding-box center so that it acts
        /// around pointTo instead: the point is shifted by center - pointTo, transformed, and
        /// shifted back. Example: a rotation about the center becomes the same rotation about
        /// pointTo.
        /// </summary>
        public static Transform GetTransformFromObject(Transform originalTransf, Point3d pointTo, GeometryBase geoToTrafo)
        {
            var center = geoToTrafo.GetGeometryCenter();
            if (center == Point3d.Unset || pointTo == Point3d.Unset)
            {
                return originalTransf;
            }

            var firstToStart = pointTo - center;
            var backTransfMatrix = Transform.Translation(firstToStart);
            var backMatrix = Transform.Translation(-firstToStart);
            return backTransfMatrix * originalTransf * backMatrix;
        }

        public static Point3d GetGeometryCenter(this GeometryBase geo)
        {
            // Uses the accurate bounding box, so the center is exact rather than estimated; an
            // invalid box gives Point3d.Unset.
            var bb = geo.GetBoundingBox(true);
            if (bb.IsValid) return bb.Center;
            return Point3d.Unset;
        }

        /// <summary>
        /// Compares tangents at the point found at the given fraction of the first curve's length,
        /// taken at each curve's closest parameter to that point. Only a negative dot product means
        /// opposite directions, so perpendicular tangents still count as the same direction.
        /// </summary>
        public static bool HaveCurvesSameDirection(Curve firstCrv, Curve secondCrv, double normalzedFirstParam = 0.5)
        {
            //不比较curve的方向 GA-18494
            var ptAlongCrv = firstCrv.PointAtNormalizedLength(normalzedFirstParam);
            firstCrv.ClosestPoint(ptAlongCrv, out var crvAParam, 0.1);
            var tangentA = firstCrv.TangentAt(crvAParam);
            secondCrv.ClosestPoint(ptAlongCrv, out var crvBParam, 0.1);
            var tangentB = secondCrv.TangentAt(crvBParam);
            var resDot = Vector3d.Multiply(tangentA, tangentB);
            if (resDot < 0) return false;
            return true;
        }

        /// <summary>
        /// True for any curve that is not planar within 0.01, and for a planar curve whose start
        /// point is off Z 0. Only the start point's Z is checked, so a tilted planar curve starting
        /// at Z 0 gives false.
        /// </summary>
        public static bool IsCurveNonPlanar(Curve crv)
        {
            if (crv.IsPlanar(0.01))
                return crv.PointAtStart.Z != 0;
            return true;
        }

        /// <summary>
        /// Projects a node's cached curve onto world XY and replaces the document object. The
        /// result is true only when a valid, non-planar curve was projected and Objects.Replace
        /// succeeded; curves already flat give false.
        /// </summary>
        public static bool ReplaceWithProjected(RhinoDoc doc, BaseCurveNode node)
        {
            var refCurve = node.GetCachedCurve();
            if (refCurve == null)
            {
                Logger.Error("Node " + node.RhinoId + " has null crv");
                return false;
            }

            if (refCurve.IsValid && IsCurveNonPlanar(refCurve))
            {
                var projectedCrv = Curve.ProjectToPlane(refCurve, Plane.WorldXY);
                if (projectedCrv != null && projectedCrv.IsValid && !IsCurveNonPlanar(projectedCrv))
                {
                    Utility.ReplaceCurve(doc, node.RhinoId, projectedCrv);
                    return doc.Objects.Replace(node.RhinoId, projectedCrv);
                }
                else
                {
                    RhinoApp.WriteLine(I18n.Tr("Couldn't project the curve, please manually fix it"));
                }
            }

            return false;
        }

        public static bool AlertIfNonPlanar(IEnumerable<PatternNode> nodes, bool project = false)
        {
            // The queue lets DependantNode entries add their base-curve ancestors, which are then
            // handled in the same loop.
            var patternNodes = new Queue<PatternNode>(nodes);
            var allSucceded = true;
            var hasNonPlanar = false;
            RhinoDoc d = null;
            while (patternNodes.Count > 0)
            {
                var node = patternNodes.Dequeue();
                var refCurve = node.GetCachedCurve();
                // The document is taken from the first dequeued node and reused for every
                // replacement.
                d = d ?? node.GetDoc();
                // Until the first non-planar curve is found, each node is checked and the message
                // is printed once. Nodes dequeued before that point are never projected.
                if (!hasNonPlanar)
                {
                    if (refCurve == null || !refCurve.IsValid) continue;
                    if (IsCurveNonPlanar(refCurve))
                    {
                        hasNonPlanar = true; // we don't want to spam message for each curve
                        var msg = I18n.Tr("You are working with at least one non-planar curve") +
                                  ". ";
                        if (project)
                        {
                            msg += I18n.Tr("Do you want to fix it?");
                        }
                        else
                        {
                            msg += I18n.Tr("Use '_ProjectToCPlane' command to fix it, or use the Model Analyser panel") + ".";
                        }

                        RhinoApp.WriteLine(msg);
                    }
                }

                // From the first non-planar node on, projection runs when requested: base curves
                // are replaced directly, and dependants queue their base-curve ancestors.
                if (hasNonPlanar & project)
                {
                    if (node is BaseCurveNode baseCurveNode)
                    {
                        allSucceded &= ReplaceWithProjected(d, baseCurveNode);
                    }
                    else if (node is DependantNode dep)
                    {
                        var ancestors = PatternUtility.GetAllAncestors(dep);
                        foreach (var ancestor in ancestors)
                        {
                            if (ancestor is BaseCurveNode)
                            {
                                patternNodes.Enqueue(ancestor);
                            }
                        }
                    }
                }
            }

            // With project set, the result reports whether every replacement succeeded; otherwise
            // it reports whether any non-planar curve was found.
            if (project) return allSucceded;
            return hasNonPlanar;
        }

        /// <summary>
        /// Each segment is rebuilt as degree 3 with its own control-point count and tangents kept,
        /// then appended to a new PolyCurve. If any segment cannot become NURBS, the input curve is
        /// returned unchanged.
        /// </summary>
        public static Curve RebuildBySegments(Curve crv)
        {
            var segments = crv.DuplicateSegments();
            if (segments != null)
            {
                var pcrv = new PolyCurve();
                foreach (var segment in segments)
                {
                    var nurbs = segment.ToNurbsCurve();
                    if (nurbs == null) return crv;
                    nurbs = nurbs.Rebuild(nurbs.Points.Count, 3, true) as NurbsCurve;
                    pcrv.AppendSegment(nurbs);
                }
                return pcrv;
            }
            return crv;
        }

        /// <summary>
        /// 返回当前曲线被分割成的小段的集合以及该曲线参数处的段索引
        /// 会强转折线等曲线为polycurve
        /// Return index of segment curve or -1 if crv contains param is a valid point in this curve but not contained by any segments 
        /// </summary>
        public static int SegmentIndex(Curve crv, double param, out List<Curve> segments)
        {
            segments = new List<Curve>();
            segments.AddRange(crv.DuplicateSegments());
            // Distance limit for ClosestPoint: a segment matches only if the point at param lies
            // on it within this distance.
            const double TOLERANCE = 0.000000014901161193847656;
            if (segments.Count == 1)
            {
                return 0;
            }
            // The first segment that matches wins, so a point on a shared vertex reports the lower
            // index.
            if (segments.Count >= 2)
            {
                var ptOnCrv = crv.PointAt(param);
                var x = 0d;
                //不能用Contains(要的是索引不是Bool) 用ClosestPoint
                for (int i = 0; i < segments.Count; i++)
                {
                    if (segments[i].ClosestPoint(ptOnCrv, out x, TOLERANCE))
                    {
                        return i;
                    }
                }
            }

            // If crv is not PolyCurve (broken/joined) - use polycurve method to get segments index
            segments.Clear();
            // Fallback for when no duplicated segment matched: a PolyCurve answers by parameter,
            // and segments is refilled with its own segment curves.
            if (crv is PolyCurve pcrv)
            {
                var currentSegment = pcrv.SegmentIndex(param);
                if (currentSegment != -1)
                {
                    for (var i = 0; i < pcrv.SegmentCount; i++)
                    {
                        segments.Add(pcrv.SegmentCurve(i));
                    }
                    return currentSegment;
                }
            }

            // With no usable segments, the curve itself is treated as a single-segment list, and
            // -1 is returned.
            if (segments.Count == 0) segments.Add(crv); // если коллекция пустая - мы можем воспринимать кривую как одонсегментную полилинию
            // e.g. Seg[0] + Seg[1]. Если W1 не включается в какой-либо из сегментов, то возвращаем -1.
            return -1;
        }

        public static int GetSegmentByIndexOffset(List<Curve> segments, bool isClosed, int i, int offset)
        {
            // Fewer than two segments have no neighbour, hence -1.
            if (segments.Count <= 1) return -1;
            // Only offsets larger than the count are wrapped. Example: 4 segments, offset 9
            // becomes 1; negative offsets are left as they are.
            if (offset > segments.Count)
            {
                offset = offset % segments.Count;
            }
            if (!isClosed)
            {
                // On an open curve, stepping past either end returns the same index, which callers
                // read as having no neighbour on that side.
                if (i == 0 && offset < 0 || i == segments.Count - 1 && offset > 0)
                {
                    return i;
                }
            }
            // Adding Count keeps the sum non-negative for offset -1. Example: 4 segments, closed,
            // i = 3, offset 1 gives (3+4+1) % 4 = 0.
            return (i + segments.Count + offset) % segments.Count;
        }

        /// <summary>
        /// Next segment, or the previous one when i is the last segment of an open curve. Example:
        /// 4 open segments, i = 3 gives 2.
        /// </summary>
        public static int GetNextAdjacentSegmentIndex(List<Curve> segments, bool isClosed, int i)
        {
            var temp = GetSegmentByIndexOffset(segments, isClosed, i, 1);
            if (temp != i) return temp;
            return GetSegmentByIndexOffset(segments, isClosed, i, -1);
        }

        /// <summary>
        /// Previous segment, or the next one when i is the first segment of an open curve.
        /// </summary>
        public static int GetPrevAdjacentSegmentIndex(List<Curve> segments, bool isClosed, int i)
        {
            var temp = GetSegmentByIndexOffset(segments, isClosed, i, -1);
            if (temp != i) return temp;
            return GetSegmentByIndexOffset(segments, isClosed, i, 1);
        }

        /// <summary>
        /// Extends the nearer end of each curve toward the other and caches the results on owner
        /// under the given ids and size.
        /// </summary>
        public static void ExtendToReach(this IIntersectable owner, Curve curveA, Guid idA, Curve curveB, Guid idB,
            string size)
        {
            curveA.ClosestPoints(curveB, out var closestPtA, out var closestPtB);
            curveA.ClosestPoint(closestPtA, out var tParamOnCrv, 0.1);
            // The nearer end is chosen by comparing the closest parameter with the domain
            // midpoint.
            var cornerA = tParamOnCrv > curveA.Domain.Mid ? CurveEnd.End : CurveEnd.Start;
            var extendedByReferenceCrv =
                curveA.ExtendByLine(cornerA, new Curve[] {curveB});

            curveB.ClosestPoint(closestPtB, out tParamOnCrv, 0.1);
            var cornerB = tParamOnCrv > curveB.Domain.Mid ? CurveEnd.End : CurveEnd.Start;
            var extendedMainCrv = curveB.ExtendByLine(cornerB, new Curve[] {curveA});

            // If either extension grows its curve by more than 40 units, both are redone with
            // MathHelper.ConnectCurves; when that fails, an error is logged.
            if (extendedByReferenceCrv != null && extendedMainCrv != null
                                               && (extendedByReferenceCrv.GetLength() - curveA.GetLength() > 40 ||
                                                   extendedMainCrv.GetLength() - curveB.GetLength() > 40))
            {
                // дополнительный случай. Extend по какой-либо кривой может произойти слишком далеко,
                // сделаем продление как по компасу или или до AABB
                if (!MathHelper.ConnectCurves(curveA, cornerA, curveB, cornerB,
                        out extendedByReferenceCrv, out extendedMainCrv))
                {
                    Logger.Error("Cannot connect curves");
                }
            }

            var addIntersectedCurveA = true;
            var addIntersectedCurveB = true;
            // A curve that could not be extended keeps its original geometry and is not cached.
            if (extendedByReferenceCrv == null)
            {
                extendedByReferenceCrv = curveA;
                addIntersectedCurveA = false;
            }

            if (extendedMainCrv == null)
            {
                extendedMainCrv = curveB;
                addIntersectedCurveB = false;
            }

            // If the pair still does not meet on world XY, each curve is instead extended straight
            // by the gap between the closest points.
            if (!FastIntersection.PlanarCurveCollision(extendedByReferenceCrv, extendedMainCrv, Plane.WorldXY))
            {
                // We should never add non-intersected curves.
                // But in cases where this method is used for grading, they actually can not intersect initially
                var extendDist = closestPtA.DistanceTo(closestPtB);
                extendedByReferenceCrv = MathHelper.ExtendByLine(curveA, cornerA, extendDist);
                extendedMainCrv = MathHelper.ExtendByLine(curveB, cornerB, extendDist);
            }

            if (addIntersectedCurveA)
            {
                owner.CacheExtendedCurve(idA, size, extendedByReferenceCrv);
            }

            if (addIntersectedCurveB)
            {
                owner.CacheExtendedCurve(idB, size, extendedMainCrv);
            }
        }

        public static Curve ExtendCurveBothSides(this Curve crv, double amount)
        {
            // Closed curves have no ends to extend, so null is returned.
            if (crv.IsClosed) return null;
            // Linear curves become a new line lengthened by amount at each end. Example:
            // (0,0)-(10,0), amount 2 gives (-2,0)-(12,0).
            if (crv.IsLinear())
            {
                var v = crv.PointAtEnd - crv.PointAtStart;
                v.Unitize();
                return new LineCurve(crv.PointAtStart - v * amount, crv.PointAtEnd + v * amount);
            }

            var lineBegin = crv.TangentAtStart * amount;
            var lineEnd = crv.TangentAtEnd * amount;
            var neoStart = crv.PointAtStart - lineBegin;
            var neoEnd = crv.PointAtEnd + lineEnd;

            // A zero-length curve has zero tangents; those ends are pushed along X instead, giving
            // a line of length 2 × amount.
            if (crv.GetLength() == 0)
            {
                if (lineBegin.Length == 0) neoStart -= new Vector3d(amount, 0, 0);
                if (lineEnd.Length == 0) neoEnd += new Vector3d(amount, 0, 0);

                return new LineCurve(neoStart, neoEnd);
            }

            // The start is extended first, smoothly, to the target point; a failure there gives
            // null before the end is extended.
            var neo = crv.Extend(CurveEnd.Start, CurveExtensionStyle.Smooth, neoStart);
            if (neo == null) return null;
            return neo.Extend(CurveEnd.End, CurveExtensionStyle.Smooth, neoEnd);
        }
        /// <summary>
        /// Worst deviation found by ComputeDeviation: the largest distance, the sample point on the
        /// result, and its closest point on the original.
        /// </summary>
        public struct DeviationData
        {
            public double MaxDistance;
            public Point3d ClosestPoint;
            public Point3d RebuiltPt;
            public Curve RebuiltCurve;
        }

        public static DeviationData ComputeDeviation(Curve original, Curve result)
        {
            Interval domain = result.Domain;
            double maxDeviation = 0;
            double t;
            double tOnOriginal = 0;
            Point3d rebuiltPt = Point3d.Unset;

            // Samples the result at parameter steps of 0.1, from T0 + 0.1 while i < length × 10,
            // so the domain ends are not sampled. Example: domain [0,1] gives samples at 0.1 to
            // 0.9. If no distance exceeds 0, RebuiltPt stays Unset.
            for (int i = 1; i < domain.Length * 10; i++)
            {
                var pt = result.PointAt(domain.T0 + i * 0.1);
                original.ClosestPoint(pt, out t);
                var originalPt = original.PointAt(t);
                var dist = originalPt.DistanceTo(pt);
                if (dist > maxDeviation)
                {
                    maxDeviation = dist;
                    tOnOriginal = t;
                    rebuiltPt = pt;
                }
            }

            return new DeviationData()
            {
                MaxDistance = maxDeviation, RebuiltPt = rebuiltPt, ClosestPoint = original.PointAt(tOnOriginal),
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool BoundingBoxIntersect(BoundingBox bb1, BoundingBox bb2)
        {
             // Axis-aligned overlap test on each axis; boxes that only touch still count as
             // intersecting.
             if (bb1.Max.X < bb2.Min.X || bb1.Min.X > bb2.Max.X) return false;
            if (bb1.Max.Y < bb2.Min.Y || bb1.Min.Y > bb2.Max.Y) return false;
            if (bb1.Max.Z < bb2.Min.Z || bb1.Min.Z > bb2.Max.Z) return false;
            return true;
        }
        
        // Сравнивает geo на пересечение их BBox'ов. И в случае этого, сравнивает знач-ия с помощью ядра. Т.е. уже
        // в случае когда указанные геометрические объекты каким-либо образом перескаются. Экономим время. 
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool GeometryEquals(GeometryBase geo1, GeometryBase geo2)
        {
            // Estimated boxes give a quick rejection before the full GeometryEquals comparison.
            var bb1 = geo1.GetBoundingBox(false);
            var bb2 = geo2.GetBoundingBox(false);
            if (!BoundingBoxIntersect(bb1, bb2)) return false;
            return GeometryBase.GeometryEquals(geo1, geo2);
        }

        /// <summary>
        /// Splits a rigid transform into its upper-left 3×3 block as the rotation and its last
        /// column as the translation, so the translation applied after the rotation rebuilds the
        /// input.
        /// </summary>
        public static void DecomposeRigid(Transform matrix, out Transform rotation, out Vector3d translation)
        {
            // Assumes this Transform is not skewed or projective
            rotation = new Transform()
            {
                M00 = matrix.M00, M01 = matrix.M01, M02 = matrix.M02, M03 = 0,
                M10 = matrix.M10, M11 = matrix.M11, M12 = matrix.M12, M13 = 0,
                M20 = matrix.M20, M21 = matrix.M21, M22 = matrix.M22, M23 = 0,
                M30 = 0, M31 = 0, M32 = 0, M33 = 1,
            };
            translation = new Vector3d(matrix.M03, matrix.M13, matrix.M23);
        }
    }
}
