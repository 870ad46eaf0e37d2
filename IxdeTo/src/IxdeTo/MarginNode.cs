/*
 * Builds a margin, an offset copy of a parent pattern node's curve, whose offset can vary along
 * the curve through offset points keyed by normalized parameter, with an optional extra increment
 * for each graded size and an optional partial range. EvaluateNode finds the parent, takes its
 * cached curve and passes it through CreateGeometry, CreateFullGeometry and
 * CreateGeometryFromData, which returns one curve. That curve is then added to or replaced in the
 * Rhino document, and the node's children are evaluated. When every offset point has the same
 * value, a single Curve.Offset is tried first. Otherwise, or when that fails, the curve is cut
 * into smooth pieces by SplitDownCurves, sampled piece by piece in CreateSegment, trimmed or
 * bridged pairwise by ProcessSegments, then joined and closed. All the settings live in one
 * GeometryData instance that the static builders read and partly mutate, and Read must consume
 * fields in the same order Write emits them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace IxdeTo
{
    /// <summary>
    /// Dependent node whose geometry is derived from exactly one parent curve, found through
    /// ParentObjectId at evaluation time.
    /// </summary>
    public class MarginNode : DependantNode
    {
        /// <summary>
        /// Bundles every input the static builders need, so CreateGeometryFromData can run on a
        /// curve without a node instance, as FillWithPreview-style callers do.
        /// </summary>
        public class GeometryData
        {
            public bool Flip;
            public bool Smooth;
            /// <summary>
            /// Must hold at least one point, because CreateGeometryFromData reads index 0
            /// unconditionally; the variable-offset path sorts this list in place by NormalParam.
            /// </summary>
            public List<OffsetPoint> OffsetPts = new List<OffsetPoint>();
            public bool TrimSelfIntersections = true;
            /// <summary>
            /// Read by CreateSegment to convert segment length to millimeters for sampling density;
            /// CreateFullGeometry overwrites it from the document before each build.
            /// </summary>
            public UnitSystem DocUnitSystem = Rhino.UnitSystem.Millimeters;
        }

        private GeometryData m_geoData = new GeometryData();
        public bool Smooth { get => m_geoData.Smooth; set => m_geoData.Smooth = value; }
        public bool GripsOn { get; set; }
        public bool Flip { get => m_geoData.Flip; set => m_geoData.Flip = value; }
        public List<OffsetPoint> OffsetPoints { get => m_geoData.OffsetPts; set => m_geoData.OffsetPts = value; }
        public bool TrimSelfIntersections { get => m_geoData.TrimSelfIntersections; set => m_geoData.TrimSelfIntersections = value; }

        /// <summary>
        /// Partial range as fractions of the full margin's arc length (see
        /// GetPartializationParams); -1 means unset, and Read forces any value outside [0,1] back
        /// to -1.
        /// </summary>
        private double PercentPartialStart { get => m_percentagePartialStart; set => m_percentagePartialStart = value; }
        private double PercentPartialEnd { get => m_percentagePartialEnd; set => m_percentagePartialEnd = value; }
        private double m_percentagePartialStart = -1;
        private double m_percentagePartialEnd = -1;

        /// <summary>
        /// Extra offset per graded size name, added to every offset point's value when that size is
        /// built; sizes with no entry get 0.
        /// </summary>
        private Dictionary<string, double> m_offsetIncrement = new();

        /// <summary>
        /// Returns 0 for the empty size name and for any size without a stored increment, so the
        /// base geometry is built unchanged in both cases.
        /// </summary>
        public double GetOffsetIncrement(string gradedSize)
        {
            if (gradedSize == string.Empty) return 0;

            if (m_offsetIncrement.TryGetValue(gradedSize, out double val))
                return val;

            return 0;
        }

        /// <summary>
        /// A null or empty target size does not store anything; it clears every stored increment
        /// instead. Any other name overwrites its previous value.
        /// </summary>
        public void SetOffsetIncrement(double increment, string targetSize)
        {
            if (string.IsNullOrEmpty(targetSize))
            {
                m_offsetIncrement.Clear();
                return;
            }

            m_offsetIncrement[targetSize] = increment;
        }

        #region Create
        public MarginNode() : base(null) { }
        internal MarginNode(RhinoDoc doc) : base(doc) { }

        /// <summary>
        /// Registers the new node as the parent's child before reading the parent curve, then seeds
        /// two offset points at the parent domain's start and end with the same offset, which
        /// yields a constant margin.
        /// </summary>
        public static MarginNode Create(PatternNode parent, double baseoffset)
        {
            var curve = new MarginNode(parent.GetDoc());
            parent.AddChild(curve);

            var parentCurve = parent.GetCachedCurve("");
            curve.OffsetPoints.Add(new OffsetPoint(parentCurve.Domain.Min, baseoffset, parentCurve));
            curve.OffsetPoints.Add(new OffsetPoint(parentCurve.Domain.Max, baseoffset, parentCurve));

            return curve;
        }

        /// <summary>
        /// Inserts an offset point so the list stays ordered by NormalParam, assuming it is already
        /// ordered. A point within the tolerance of an existing one updates that point's offset and
        /// returns it instead of adding a duplicate. The tolerance is the smaller of 0.2 divided by
        /// the domain length and CurveBlendTolerance, in normalized units; for a domain of length
        /// 100 it is at most 0.002.
        /// </summary>
        public OffsetPoint AddOffsetPoint(double t, double offset, Curve curve)
        {
            var op = new OffsetPoint(t, offset, curve);
            double toll = Math.Min(0.2 / curve.Domain.Length, NodeConstants.CurveBlendTolerance);
            var normalParam = curve.Domain.NormalizedParameterAt(t);
            for (int c = 0; c < OffsetPoints.Count; c++)
            {
                var existingPoint = OffsetPoints[c];
                if (RhinoMath.EpsilonEquals(existingPoint.NormalParam, normalParam, toll))
                {
                    existingPoint.Offset = offset;
                    return existingPoint;
                }
                else if (existingPoint.NormalParam > normalParam)
                {
                    OffsetPoints.Insert(c, op);
                    return op;
                }
            }

            OffsetPoints.Add(op);
            return op;
        }
        #endregion

        #region partial and normal
        /// <summary>
        /// Recursively breaks a curve into pieces with no interior break. A polycurve or polyline
        /// is split into its segments; any other curve is split at its C1 discontinuities. Returns
        /// null when the curve is already a single piece, which is the base case of the recursion.
        /// As a side effect it rewrites the pieces' domains, and the domain of originalCurve
        /// itself, so they run back to back.
        /// </summary>
        private static Curve[] SplitDownCurves(Curve originalCurve)
        {
            var crvlist = new List<Curve>();
            if (originalCurve is PolyCurve || originalCurve is PolylineCurve)
            {
                var segments = originalCurve.DuplicateSegments();
                if (segments.Length > 1)
                    crvlist.AddRange(segments);
            }
            else
            {
                var curveToSplit = originalCurve;

                double domainMin = curveToSplit.Domain.Min;
                double domainMax = curveToSplit.Domain.Max;
                var ts = new List<double>();
                ts.Add(domainMin);
                // The search start is advanced to each found break so the next call looks beyond
                // it; breaks closer than 0.001 in parameter to the previous one are skipped.
                while (curveToSplit.GetNextDiscontinuity(Continuity.C1_continuous, domainMin, domainMax, out double next))
                {
                    if (next - domainMin < 0.001)
                    {
                        domainMin = next;
                        continue;
                    }
                    ts.Add(next);
                    domainMin = next;
                }
                ts.Add(domainMax);

                // Exactly two entries means only the domain ends were found, so there is nothing
                // to split.
                if (ts.Count > 2)
                    crvlist.AddRange(curveToSplit.Split(ts));
            }

            if (crvlist.Count == 0)
                return null;

            // A piece that splits further is replaced in place by its sub-pieces, and i is not
            // advanced, so each inserted sub-piece is examined in turn.
            for (int i = 0; i < crvlist.Count;)
            {
                Curve[] seq = SplitDownCurves(crvlist[i]);
                if (seq != null)
                {
                    crvlist.RemoveAt(i);
                    crvlist.InsertRange(i, seq);
                }
                else
                    i++;
            }


            // Pieces whose start does not equal the running end are shifted to start there,
            // keeping their own length. Example: original min 0 with pieces [0,2] and [5,7]: the
            // first piece matches and the running end becomes 2; the second piece becomes [2,4];
            // the original becomes [0,4].
            var orMin = originalCurve.Domain.Min;
            var tToCompare = orMin;
            foreach (var crv in crvlist)
            {
                if (crv.Domain.Min != tToCompare)
                {
                    var myLength = crv.Domain.Length;
                    crv.Domain = new Interval(tToCompare, tToCompare + myLength);
                    tToCompare += myLength;
                }
                else
                    tToCompare = crv.Domain.Max;
            }
            // Mutates the caller's curve; CreateGeometryFromData later copies this domain onto its
            // result, so the returned margin uses the rewritten domain.
            originalCurve.Domain = new Interval(orMin, tToCompare);

            return crvlist.ToArray();
        }

        /// <summary>
        /// Builds the full margin and trims it to the stored percentages only when at least one of
        /// them is positive; -1 and 0 both leave the curve whole.
        /// </summary>
        public Curve CreateGeometry(Curve originalCurve, string size = "")
        {
            var completeGeometry = CreateFullGeometry(originalCurve, size);
            if (m_percentagePartialStart > 0 || m_percentagePartialEnd > 0)
                return CreatePartializedGeometry(completeGeometry, m_percentagePartialStart, m_percentagePartialEnd);
            return completeGeometry;
        }

        /// <summary>
        /// The size's increment is looked up here, and isSampleSize is true only for a null or
        /// empty size, which makes OffsetPoint.GetParam recompute and recache its arc-length
        /// fraction.
        /// </summary>
        private Curve CreateFullGeometry(Curve originalCurve, string size = "")
        {
            double offsetIncrement = GetOffsetIncrement(size);

            m_geoData.DocUnitSystem = GetDoc().ModelUnitSystem;

            return CreateGeometryFromData(originalCurve, m_geoData, offsetIncrement, string.IsNullOrEmpty(size));
        }

        /// <summary>
        /// Returns the margin for originalCurve described by data, or null when no sampled segment
        /// can be built. Constant offsets go through Rhino's Curve.Offset first; varying offsets,
        /// or a failed or divergent constant offset, go through the split-sample-join path. A zero
        /// offset with a zero increment returns a plain duplicate of the input.
        /// </summary>
        public static Curve CreateGeometryFromData(Curve originalCurve, GeometryData data, double sizeIncrement, bool isSampleSize = true)
        {
            // Tolerance used when building segments and when closing the result.
            double tol = NodeConstants.CurveBlendTolerance / 10;

            bool invariantOffset = false;

            // invariantOffset becomes true as soon as any offset point differs from the first; it
            // stays false for a single point or for all-equal offsets.
            var initialOffsetValue = data.OffsetPts[0].Offset;

            for (int i = 1; i < data.OffsetPts.Count; i++)
            {
                if (initialOffsetValue != data.OffsetPts[i].Offset)
                {
                    invariantOffset = true;
                    break;
                }
            }


            Curve retCurve = null;

            bool isClosed = originalCurve.IsClosed;

            if (!invariantOffset)
            {
                if (initialOffsetValue == 0 && sizeIncrement == 0)
                    return originalCurve.DuplicateCurve();

                // The sample used to choose the offset side is taken at mid-domain for
                // almost-closed curves and at the domain start otherwise.
                double startT = MathHelper.IsAlmostClosed(originalCurve) ? originalCurve.Domain.Mid : originalCurve.Domain.T0;

                // Curve.Offset decides the side from a point, so one is made by offsetting the
                // curve point along the offset vector; if that point lies on the curve itself
                // (coincident within 0.01), the sample moves 1% of the domain length further
                // along.
                Point3d midPoint = originalCurve.PointAt(startT) + MathHelper.GetOffsetVector(originalCurve, startT, data.Flip);
                if (midPoint.IsValid && originalCurve.Contains(midPoint, Plane.WorldXY, 0.01) == PointContainment.Coincident)
                {
                    double offsetFromT = originalCurve.Domain.Length * 0.01;
                    double newT = startT + offsetFromT;
                    midPoint = originalCurve.PointAt(newT) + MathHelper.GetOffsetVector(originalCurve, newT, data.Flip);
                }

                if (!midPoint.IsValid)
                {
                    Logger.Error("Cannot create constant offset as mid point is not valid");
                }
                else
                {
                    var style = data.Smooth ? CurveOffsetCornerStyle.Round : CurveOffsetCornerStyle.Sharp;
                    // The distance is the shared offset plus the size increment; Smooth picks
                    // round corners instead of sharp ones.
                    var offsetCrvs = originalCurve.Offset(midPoint, Vector3d.ZAxis, initialOffsetValue + sizeIncrement, 0.01, style);


                    if (offsetCrvs == null)
                        Logger.Error("Cannot create the offset for constant margin");
                    else
                    {
                        // Several offset pieces are first trimmed or bridged against each other,
                        // then joined at 1.2 times the blend tolerance, and again at 5 times it if
                        // more than one curve remains.
                        if (offsetCrvs.Length > 1)
                        {
                            Logger.Warning("More than one offset curves where created for constant margin");
                            var offsetCrvList = new List<Curve>(offsetCrvs);
                            ProcessSegments(offsetCrvList, originalCurve.IsClosed, data.TrimSelfIntersections);
                            offsetCrvs = GeometryUtility.JoinCurves(offsetCrvList, NodeConstants.CurveBlendTolerance * 1.2, true);

                            if (offsetCrvs.Length > 1)
                            {
                                offsetCrvs = GeometryUtility.JoinCurves(offsetCrvList, NodeConstants.CurveBlendTolerance * 5, true);
                                if (offsetCrvs.Length > 1)
                                    Logger.Error("Cannot create the full offset for constant margin, since the basecurve probably needs a rebuild");
                            }
                        }

                        // Only the first joined curve is kept, even when the join still produced
                        // several.
                        retCurve = offsetCrvs[0];

                        // Divergence guard: for an original of length 10, any result longer than
                        // 200 is rejected. Leaving retCurve null sends the build into the sampled
                        // path below.
                        if (retCurve.GetLength() > originalCurve.GetLength() * 20)
                        {
                            retCurve = null;
                            Logger.Error("Margin is divergent");
                        }
                    }
                }
            }


            if (retCurve == null)
            {
                // Sorts the list in place; when called from CreateFullGeometry this is the node's
                // own OffsetPoints list, so its order changes too.
                data.OffsetPts.Sort((OffsetPoint fst, OffsetPoint snd) =>
                {
                    return fst.NormalParam.CompareTo(snd.NormalParam);
                });

                Curve[] splitCurves;
                splitCurves = SplitDownCurves(originalCurve);

                // The result is treated as closed only when the input is closed and the first and
                // last offsets match; otherwise the two ends legitimately end up apart.
                isClosed = isClosed && (data.OffsetPts[0].Offset == data.OffsetPts[data.OffsetPts.Count - 1].Offset);

                if (splitCurves != null && splitCurves.Length > 0)
                {
                    var segments = new List<Curve>();
                    foreach (var c in splitCurves)
                    {
                        var seg = CreateSegment(c, originalCurve, data, tol, sizeIncrement, isSampleSize);
                        if (seg != null)
                            segments.Add(seg);
                    }
                    if (segments.Count == 0)
                        return null;

                    // Adjacent segments are trimmed where they cross, or bridged with tangent
                    // lines where they leave a gap, before joining.
                    ProcessSegments(segments, isClosed, data.TrimSelfIntersections);
                    var crvs = GeometryUtility.JoinCurves(segments, NodeConstants.CurveBlendTolerance, false);
                    // If the join returns nothing, the first raw segment is used; if it returns
                    // several, only the first is kept.
                    if (crvs.Length == 0)
                        retCurve = segments[0];
                    else
                    {
                        if (crvs.Length > 1)
                        {
                            Logger.Warning("Margin creation - some segments were discarded");
                        }

                        retCurve = crvs[0];
                    }
                }
                else
                {
                    // A curve that does not split is sampled as one segment against itself.
                    retCurve = CreateSegment(originalCurve, originalCurve, data, tol, sizeIncrement, isSampleSize);
                }
            }

            // If a closed result came out open, it is closed directly when the gap is within tol.
            // Otherwise the end tangent and the reversed start tangent are extended as lines of
            // length 100 and joined through the points LineLine reports on each.
            if (!retCurve.IsClosed && isClosed)
            {
                if (retCurve.IsClosable(tol)) retCurve.MakeClosed(tol);
                else
                {
                    Line rayReference = new Line(retCurve.PointAtEnd, retCurve.TangentAtEnd, 100);
                    Line rayRefSymmetry = new Line(retCurve.PointAtStart, -retCurve.TangentAtStart, 100);
                    Intersection.LineLine(rayReference, rayRefSymmetry, out double a, out double b);
                    var l1 = new LineCurve(retCurve.PointAtEnd, rayReference.PointAt(a));
                    var l2 = new LineCurve(rayRefSymmetry.PointAt(b), retCurve.PointAtStart);


                    retCurve = GeometryUtility.JoinCurves(new List<Curve>() { l1, retCurve, l2 }, NodeConstants.CurveBlendTolerance, false)[0];
                }
            }

            // Gives the margin the same domain as its source, so parameters on the two correspond.
            retCurve.Domain = originalCurve.Domain;

            return retCurve;
        }

        /// <summary>
        /// Drops repeated intersection events. The first event is always kept, so the result is
        /// non-empty whenever the input is. After that, an event is dropped if the kept list
        /// already contains an overlap, or an event whose two parameters both match it within the
        /// blend tolerance.
        /// </summary>
        static List<IntersectionEvent> FilterIntersections(CurveIntersections curveIntersections)
        {
            var intersects = new List<IntersectionEvent>();
            for (int i = 0; i < curveIntersections.Count; i++)
            {
                var isect = curveIntersections[i];

                if (intersects.Count == 0 && isect.IsOverlap == false)
                {
                    intersects.Add(isect);
                    continue;
                }
                bool foundOverlappingLimits = false;
                foreach (var isectA in intersects)
                {
                    if (isectA.IsOverlap)
                    {
                        foundOverlappingLimits = true;
                        break;
                    }


                    if (RhinoMath.EpsilonEquals(isectA.ParameterA, isect.ParameterA, NodeConstants.CurveBlendTolerance) &&
                        RhinoMath.EpsilonEquals(isectA.ParameterB, isect.ParameterB, NodeConstants.CurveBlendTolerance))
                    {
                        foundOverlappingLimits = true;
                        break;
                    }
                }
                if (!foundOverlappingLimits)
                    intersects.Add(isect);
            }
            return intersects;
        }

        /// <summary>
        /// Walks consecutive segment pairs, wrapping the last one to the first when closeCurve is
        /// set. Crossing pairs are trimmed at their crossing when trimSelfIsects is set; pairs that
        /// don't cross get two bridging lines appended to the end of the list, which are never
        /// processed themselves because the loop bound is fixed beforehand. Null entries, including
        /// any produced by a failed Trim, are skipped and then removed at the end.
        /// </summary>
        static void ProcessSegments(List<Curve> segments, bool closeCurve, bool trimSelfIsects)
        {
            int max = segments.Count;
            int stop = max - 1;
            if (closeCurve)
                stop = max;

            for (int i = 0; i < stop; i++)
            {
                int first = i;
                var c1 = segments[first];
                int second = (i + 1) % max;
                var c2 = segments[second];

                if (c1 == null)
                    continue;
                if (c2 == null)
                    continue;

                var intersections = Intersection.CurveCurve(c1, c2, NodeConstants.CurveBlendTolerance, NodeConstants.CurveBlendTolerance);
                if (intersections.Count > 0)
                {
                    var filteredIntsc = FilterIntersections(intersections);

                    // A first crossing at c1's start or end means the pair already meets at a
                    // shared endpoint, so it is left untouched.
                    if (filteredIntsc[0].PointA.EpsilonEquals(c1.PointAtEnd, NodeConstants.CurveBlendTolerance))
                        continue;
                    if (filteredIntsc[0].PointA.EpsilonEquals(c1.PointAtStart, NodeConstants.CurveBlendTolerance))
                        continue;

                    if (trimSelfIsects)
                    {
                        // For a single crossing, c1 keeps its part before it and c2 keeps its part
                        // after it.
                        if (filteredIntsc.Count == 1)
                        {
                            segments[first] = c1.Trim(c1.Domain.Min, filteredIntsc[0].ParameterA);
                            segments[second] = c2.Trim(filteredIntsc[0].ParameterB, c2.Domain.Max);
                        }
                        else
                        {
                            // For several crossings, c1 keeps the span between its smallest and
                            // largest crossing parameters, and c2 keeps the span between the
                            // matching B parameters, ordered ascending.
                            var next = filteredIntsc[0];
                            var prev = filteredIntsc[1];
                            foreach (var isec in filteredIntsc)
                            {
                                if (isec.ParameterA < next.ParameterA)
                                {
                                    next = isec;
                                }
                                if (isec.ParameterA > prev.ParameterA)
                                {
                                    prev = isec;
                                }
                            }
                            segments[first] = c1.Trim(next.ParameterA, prev.ParameterA);
                            if (prev.ParameterB > next.ParameterB)
                                segments[second] = c2.Trim(next.ParameterB, prev.ParameterB);
                            else
                                segments[second] = c2.Trim(prev.ParameterB, next.ParameterB);
                        }
                    }
                }
                else
                {
                    // For a gap, each end is extended along its tangent (c1 forward, c2 backward)
                    // by length 100, and lines are added from each end to the point LineLine
                    // reports on its own ray.
                    Line rayReference = new Line(c1.PointAtEnd, c1.TangentAtEnd, 100);
                    Line rayRefSymmetry = new Line(c2.PointAtStart, -c2.TangentAtStart, 100);
                    Intersection.LineLine(rayReference, rayRefSymmetry, out double a, out double b);
                    segments.Add(new LineCurve(c1.PointAtEnd, rayReference.PointAt(a)));
                    segments.Add(new LineCurve(rayRefSymmetry.PointAt(b), c2.PointAtStart));
                }
            }

            int s = 0;
            while (s < segments.Count)
            {
                if (segments[s] == null)
                    segments.RemoveAt(s);
                else
                    s++;
            }
        }

        /// <summary>
        /// Samples one smooth piece and offsets each sample by a value interpolated between the
        /// offset points that bracket it. The step aims at about one sample per millimeter: a piece
        /// 25.4 mm long with a domain of length 1 gets floor 25, so the step is 0.04. Offset points
        /// are resolved to parameters on originalCurve, which matches the piece's parameters
        /// because SplitDownCurves laid the pieces' domains end to end over the original domain.
        /// </summary>
        static Curve CreateSegment(
            Curve segmentCurve,
            Curve originalCurve,
            GeometryData data,
            double tolerance,
            double increment,
            bool isSampleSize = true)
        {
            double docUnits = segmentCurve.GetLength() * RhinoMath.UnitScale(data.DocUnitSystem, UnitSystem.Millimeters);
            double tInterval = segmentCurve.Domain.Length;
            if (docUnits > 1)
                tInterval /= Math.Floor(docUnits);

            double min = segmentCurve.Domain.Min;
            double max = segmentCurve.Domain.Max;
            var resultingPts = new List<Point3d>();

            bool again = true;
            double normParam = 0, normLastParam = 0;
            double offset = 0; double offsetLast = 0;
            double currentOffset; double t; double distnorm = 0;
            // The outer loop walks pairs of consecutive offset points, and the inner loop emits
            // samples until the parameter passes the right point of the pair. The again flag stops
            // both loops once the sample parameter passes the piece's end.
            for (int i = 1; again && (i < data.OffsetPts.Count); i++)
            {
                normParam = data.OffsetPts[i].GetParam(originalCurve, isSampleSize);
                normLastParam = data.OffsetPts[i - 1].GetParam(originalCurve, isSampleSize);

                offsetLast = data.OffsetPts[i - 1].Offset + increment;
                offset = data.OffsetPts[i].Offset + increment;
                distnorm = 1 / (normParam - normLastParam);

                while (again && (min <= normParam))
                {
                    // Blend factor within the current pair. Example: points at parameters 0 and 10
                    // with a sample at 2.5 give t = 0.25. Smooth uses Hermite with zero end slopes
                    // and otherwise uses Lerp; equal offsets skip interpolation entirely.
                    t = (min - normLastParam) * distnorm;
                    currentOffset = offsetLast;
                    if (offsetLast != offset)
                    {
                        currentOffset = data.Smooth ? MathHelper.Hermite(offsetLast, 0, offset, 0, t) : MathHelper.Lerp(offsetLast, offset, t);
                    }

                    var offSetVector = MathHelper.GetOffsetVector(segmentCurve, min, data.Flip);
                    var midPoint = segmentCurve.PointAt(min);
                    resultingPts.Add(midPoint + offSetVector * currentOffset);
                    min += tInterval;
                    if (min > max)
                        again = false;
                }
            }
            // After stepping past the end, one more sample is added when the stepped point still
            // matches the piece's end point within the blend tolerance; its blend factor is
            // computed at max.
            var pt = segmentCurve.PointAt(min);
            if (min > max && pt.EpsilonEquals(segmentCurve.PointAtEnd, NodeConstants.CurveBlendTolerance))
            {
                t = (max - normLastParam) * distnorm;
                currentOffset = offsetLast;
                if (offsetLast != offset)
                {
                    currentOffset = data.Smooth ? MathHelper.Hermite(offsetLast, 0, offset, 0, t) : MathHelper.Lerp(offsetLast, offset, t);
                }
                var offSetVector = MathHelper.GetOffsetVector(segmentCurve, min, data.Flip);
                var midPoint = segmentCurve.PointAt(min);
                resultingPts.Add(midPoint + offSetVector * currentOffset);
            }

            // Two samples give a straight line and fewer give null, which the caller drops; three
            // or more are interpolated as a degree-3 uniform curve, and its self-intersections are
            // then removed.
            if (resultingPts.Count == 2)
            {
                return new LineCurve(resultingPts[0], resultingPts[1]);
            }
            else if (resultingPts.Count < 2)
                return null;

            else
                return TrimSegmentSelfIsect(MathHelper.CreateInterpolatedCurve(resultingPts, 3, CurveKnotStyle.Uniform), segmentCurve.IsClosed);
        }

        /// <summary>
        /// Removes loops created where a sampled offset crosses itself. For a closed curve it
        /// splits at every self-intersection parameter, discards pieces shorter than 0.5% of the
        /// total length, and joins the rest. For an open curve it cuts out the span between each
        /// intersection's two parameters and joins the outer remainders. Only the first joined
        /// curve is returned, and the input comes back unchanged when there are no
        /// self-intersections.
        /// </summary>
        internal static Curve TrimSegmentSelfIsect(Curve geometry, bool isClosed)
        {
            var selfIntersections = Intersection.CurveSelf(geometry, NodeConstants.CurveBlendTolerance / 10);
            if (selfIntersections.Count > 0)
            {
                if (isClosed)
                {
                    if (selfIntersections.Count > 1)
                    {
                        Logger.Warning("Cannot manage more than one self intersection in curves, will discard some pieces");
                    }

                    // A set is used so that a parameter shared by two events splits the curve only
                    // once.
                    HashSet<double> set = new HashSet<double>();
                    foreach (var sfi in selfIntersections)
                    {
                        set.Add(sfi.ParameterA);
                        set.Add(sfi.ParameterB);
                    }

                    var validCrvs = new List<Curve>();
                    var splitCrvs = GeometryUtility.Split(geometry, set);
                    var minLenghtAccepted = geometry.GetLength() * 0.005;
                    foreach (var crv in splitCrvs)
                    {
                        if (crv != null && crv.GetLength() > minLenghtAccepted)
                            validCrvs.Add(crv);
                    }
                    var joinedCrv = GeometryUtility.JoinCurves(validCrvs, NodeConstants.CurveBlendTolerance, false);

                    if (joinedCrv.Length > 0)
                        geometry = joinedCrv[0];
                }
                else
                {
                    var segments = new List<Curve>();
                    segments.Add(geometry);
                    foreach (var isect in selfIntersections)
                    {
                        // Finds the current piece containing the event's first parameter; events
                        // whose parameter no longer lies on any piece are skipped.
                        var index = segments.FindIndex((x) => x.Domain.IncludesParameter(isect.ParameterA));
                        if (index != -1)
                        {
                            var crv = segments[index];
                            var splits = crv.Split(isect.ParameterA);
                            if (splits != null)
                            {
                                segments.RemoveAt(index);
                                double evalSplit = 0;
                                // The part on the far side of ParameterA from ParameterB is kept
                                // whole. evalSplit records the original end that is not in that
                                // kept part, so that after splitting the other part at ParameterB,
                                // the piece holding evalSplit is the outer tail that is kept. The
                                // middle piece, which is the loop, is dropped.
                                if (splits[0].Domain.IncludesParameter(isect.ParameterB))
                                {
                                    segments.Add(splits[1]);
                                    evalSplit = splits[1].Domain.IncludesParameter(crv.Domain.Min) ? crv.Domain.Max : crv.Domain.Min;
                                    splits = splits[0].Split(isect.ParameterB);
                                }
                                else
                                {
                                    segments.Add(splits[0]);
                                    evalSplit = splits[0].Domain.IncludesParameter(crv.Domain.Min) ? crv.Domain.Max : crv.Domain.Min;
                                    splits = splits[1].Split(isect.ParameterB);
                                }

                                if (splits != null)
                                {
                                    if (splits[0].Domain.IncludesParameter(evalSplit))
                                        segments.Add(splits[0]);
                                    else
                                        segments.Add(splits[1]);
                                }
                            }
                        }
                    }

                    var retCurve = GeometryUtility.JoinCurves(segments, NodeConstants.CurveBlendTolerance, false);
                    if (retCurve.Length > 1)
                        Logger.Warning("More than one curve was generated, will discard some");
                    geometry = retCurve[0];
                }
            }
            return geometry;
        }
#endregion

        /// <summary>
        /// Returns the first intersection, with tolerance 0.01, between this margin and another
        /// node's curve for the given size. Point3d.Origin is returned both when this node has no
        /// cached curve and when the curves don't meet.
        /// </summary>
        public Point3d GetGradedIntersection(PatternNode intersectingNode, string size = "")
        {
            var toReturn = Point3d.Origin;
            var myCurve = GetCachedCurve(size);
            if (myCurve == null)
                return toReturn;

            var intersectingCurve = intersectingNode.GetCachedCurve(size);

            var intx = Rhino.Geometry.Intersect.Intersection.CurveCurve(myCurve, intersectingCurve, 0.01, 0.01);
            if (intx.Count == 0)
                return toReturn;

            return intx[0].PointA;
        }

        /// <summary>
        /// Rebuilds the margin from the parent's curve for a size. It returns false when the parent
        /// object, its node or the margin geometry is missing, and skips the children in that case.
        /// On the first evaluation it adds a new document curve that copies the parent's attributes
        /// but uses its own color and name, then calls ReplaceChild on the parent. Later
        /// evaluations replace the existing curve. The children are evaluated afterwards so they
        /// see the updated margin.
        /// </summary>
        public override bool EvaluateNode(string size = "")
        {
            var doc = GetDoc();
            var geoNode = Utility.FindObject(doc, ParentObjectId);
            if (geoNode == null)
                return false;

            var parentNode = NodeRegistry.AcquireNode(doc, geoNode, false);
            if (parentNode == null)
            {
                Logger.Error("Margin has no parent object");
                return false;
            }

            var geo = parentNode.GetPureCachedCurve(size, false);
            var margin = CreateGeometry(geo, size);
            if (margin == null)
                return false;

            if (RhinoId == Guid.Empty)
            {
                var attr = geoNode.Attributes.Duplicate();
                attr.ColorSource = ObjectColorSource.ColorFromObject;
                attr.ObjectColor = GetDefaultNodeColor();
                attr.Name = GenerateName();
                RhinoId = AddCurve(doc, margin, attr, size);

                parentNode.ReplaceChild(this, Guid.Empty);
            }
            else
            {
                // While grips are on, one evaluation only clears the flag and leaves the document
                // curve as it is.
                if (GripsOn)
                    GripsOn = false;
                else
                    ReplaceCurve(doc, RhinoId, margin, size, true, false);
            }

            EvaluateChildren(doc, size);
            return true;
        }

        protected override Color ExtractNodeColor()
        {
            return NodeSettings.MarginColor;
        }

        /// <summary>
        /// Assigns the progressive id lazily on first use, so the name reads as the translated word
        /// plus that number in parentheses.
        /// </summary>
        protected internal override string GenerateName()
        {
            if (ProgressiveId == -1)
                SetProgressiveId();
            return $"{I18n.Tr("margin")} ({ProgressiveId})";
        }

        #region Events

        /// <summary>
        /// Mirrors the parent's linetype source and index onto this margin's own document object.
        /// </summary>
        internal override void ParentLinetypeChanged(RhinoObject parent, ObjectLinetypeSource source, int linetypeIndex)
        {
            var obj = Utility.FindObject(parent.Document, RhinoId);
            obj.Attributes.LinetypeSource = source;
            obj.Attributes.LinetypeIndex = linetypeIndex;
            obj.CommitChanges();
        }

        #endregion

        #region Archiving
        /// <summary>
        /// Fields are read in the exact order Write emits them. The two double arrays pair up by
        /// index as normalized parameter and offset. Version 2 and later adds the partial
        /// percentages, and version 9 and later adds the per-size increments.
        /// </summary>
        protected internal override void Read(IInputArchive archive, uint version)
        {
            base.Read(archive, version);
            Flip = archive.ReadBool();
            Smooth = archive.ReadBool();
            double[] normalPts = archive.ReadDoubleArray();
            double[] offsetPts = archive.ReadDoubleArray();
            OffsetPoints.Clear();
            for (int i = 0; i < normalPts.Length; i++)
                OffsetPoints.Add(OffsetPoint.FromNormalParam(normalPts[i], offsetPts[i]));

            if (version >= 2)
            {
                m_percentagePartialStart = archive.ReadDouble();
                // Percentages outside [0,1] are reset to -1, and a start and end that coincide
                // within tolerance clear both, since that range would be empty.
                if (m_percentagePartialStart > 1 || m_percentagePartialStart < 0)
                    m_percentagePartialStart = -1;

                m_percentagePartialEnd = archive.ReadDouble();
                if (m_percentagePartialEnd > 1 || m_percentagePartialEnd < 0)
                    m_percentagePartialEnd = -1;

                if (RhinoMath.EpsilonEquals(m_percentagePartialEnd, m_percentagePartialStart, NodeConstants.CurveBlendTolerance))
                {
                    m_percentagePartialEnd = -1;
                    m_percentagePartialStart = -1;
                }
            }

            if (version >= 9)
            {
                var sizes = archive.ReadStringArray();
                var currValues = archive.ReadDoubleArray();
                m_offsetIncrement.Clear();
                for (int i = 0; i < sizes.Length; i++)
                    m_offsetIncrement.Add(sizes[i], currValues[i]);
            }
        }

        /// <summary>
        /// Always writes every field, including the partial range and size increments that Read
        /// only consumes from newer archive versions; keys and values are written as two parallel
        /// arrays.
        /// </summary>
        protected internal override void Write(IOutputArchive archive, uint version)
        {
            base.Write(archive, version);
            List<double> normalPts = new List<double>();
            List<double> offsetPts = new List<double>();
            for (int i = 0; i < OffsetPoints.Count; ++i)
            {
                normalPts.Add(OffsetPoints[i].NormalParam);
                offsetPts.Add(OffsetPoints[i].Offset);
            }
            archive.WriteBool(Flip);
            archive.WriteBool(Smooth);
            archive.WriteDoubleArray(normalPts);
            archive.WriteDoubleArray(offsetPts);

            archive.WriteDouble(m_percentagePartialStart);
            archive.WriteDouble(m_percentagePartialEnd);

            archive.WriteStringArray(m_offsetIncrement.Keys);
            archive.WriteDoubleArray(m_offsetIncrement.Values);
        }

        #endregion

        #region Joining/Splitting
        /// <summary>
        /// A margin adds no ancestors beyond the ones the base class collects.
        /// </summary>
        protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
        {
        }

        /// <summary>
        /// Moves this margin from the old ancestor to the new one before checking either curve, so
        /// a false return still leaves the dependency moved. On a join, the offset side is flipped
        /// when the curves run in opposite directions, and each offset point is remapped onto the
        /// new curve's normalized domain. End points at 0 and 1 are appended when none lie within
        /// 1% of an end, taking the first or last offset, swapped when flipped. The partial
        /// percentages are remapped for every replacement type.
        /// </summary>
        protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
        {
            oldAncestor.RemoveDependent(this);
            newAncestor.AddChild(this);

            var curveA = oldAncestor.GetCachedCurve("");
            if (curveA == null)
                return false;
            var curveB = newAncestor.GetCachedCurve("");
            if (curveB == null)
                return false;

            bool flipped = false;

            bool isJoin = type == ReplacementType.Join;

            if (isJoin)
            {
                if (!GeometryUtility.HaveCurvesSameDirection(curveA, curveB, 0.5))
                {
                    Flip = !Flip;
                    flipped = true;
                }

                bool firstOffsetPointDoesntExist = true;
                bool lastOffsetPointDoesntExist = true;
                foreach (var oP in OffsetPoints)
                {
                    var a = MathHelper.Reparametrize(oP.GetParam(curveA, true), oldAncestor, newAncestor, isJoin);
                    oP.NormalParam = (a - curveB.Domain.Min) / curveB.Domain.Length;

                    if (oP.NormalParam <= 0.01)
                        firstOffsetPointDoesntExist = false;

                    if (oP.NormalParam >= 0.99)
                        lastOffsetPointDoesntExist = false;
                }

                // The end offsets are read before any point is appended; appended points break the
                // list's order, and the variable-offset path of CreateGeometryFromData sorts the
                // list before use.
                var offlast = OffsetPoints[OffsetPoints.Count - 1].Offset;
                var offfirst = OffsetPoints[0].Offset;

                if (firstOffsetPointDoesntExist && isJoin)
                    OffsetPoints.Add(OffsetPoint.FromNormalParam(0, flipped ? offlast : offfirst));

                if (lastOffsetPointDoesntExist && isJoin)
                    OffsetPoints.Add(OffsetPoint.FromNormalParam(1, flipped ? offfirst : offlast));
            }

            PercentPartialStart = MathHelper.ReparametrizePercentage(PercentPartialStart, curveA, curveB, oldAncestor, newAncestor, isJoin);
            PercentPartialEnd = MathHelper.ReparametrizePercentage(PercentPartialEnd, curveA, curveB, oldAncestor, newAncestor, isJoin);

            return true;
        }
        #endregion

        /// <summary>
        /// Margin over the whole parent curve for the base size, ignoring the partial range; null
        /// when the parent geometry is unavailable.
        /// </summary>
        public override Curve GetFullCurve()
        {
            Curve crv = null;
            var pCurve = GetParentGeometry("", true);
            if (pCurve != null)
                crv = CreateFullGeometry(pCurve, "");
            return crv;
        }

        public override bool SetPartialization(double startParam, double endParam)
        {
            return FromParamToPercentage(startParam, endParam, out m_percentagePartialStart, out m_percentagePartialEnd);
        }

        /// <summary>
        /// When both percentages are set, they are converted back to parameters on the full margin
        /// by arc-length fraction; otherwise the base class answers.
        /// </summary>
        public override bool GetPartializationParams(out double startParam, out double endParam)
        {
            if (m_percentagePartialEnd < 0 || m_percentagePartialStart < 0)
            {
                return base.GetPartializationParams(out startParam, out endParam);
            }

            var fullCrv = GetFullCurve();
            fullCrv.NormalizedLengthParameter(m_percentagePartialStart, out startParam);
            fullCrv.NormalizedLengthParameter(m_percentagePartialEnd, out endParam);
            return true;
        }

        /// <summary>
        /// Start 0 with end 1 and unset values of -1 both count as whole; for example a start of
        /// 0.2 makes the margin partial.
        /// </summary>
        public bool IsPartialized()
        {
            return (m_percentagePartialStart != 0 && m_percentagePartialStart != -1) ||
                (m_percentagePartialEnd != 1 && m_percentagePartialEnd != -1);
        }

        /// <summary>
        /// The clone is created under the same parent; the two end points Create makes with offset
        /// 5 are cleared, and all settings, size increments and offset points are then copied from
        /// this node.
        /// </summary>
        protected override DependantNode CloneNode()
        {
            var clone = Create(NodeRegistry.Get(DocId, ParentObjectId), 5);
            clone.Flip = Flip;
            clone.PercentPartialEnd = PercentPartialEnd;
            clone.PercentPartialStart = PercentPartialStart;
            clone.Smooth = Smooth;
            clone.TrimSelfIntersections = TrimSelfIntersections;
            foreach (var kv in m_offsetIncrement)
                clone.m_offsetIncrement[kv.Key] = kv.Value;
            clone.OffsetPoints.Clear();
            foreach (var op in OffsetPoints)
                clone.OffsetPoints.Add(OffsetPoint.FromNormalParam(op.NormalParam, op.Offset));
            return clone;
        }

        /// <summary>
        /// Position on the parent curve kept as a normalized parameter, plus a cached arc-length
        /// fraction used to place the point on graded curves.
        /// </summary>
        public class OffsetPoint
        {
            /// <summary>
            /// Cached arc-length fraction; -1, or any value outside [0,1], means it must be
            /// recomputed.
            /// </summary>
            double m_normalLength = -1;
            internal double NormalParam { get; set; }
            public double Offset { get; set; } = 1.0;
            internal OffsetPoint(double t, double offset, Curve curve)
            {
                SetParam(t, curve);
                Offset = offset;
            }
            public OffsetPoint(double nt, double off)
            {
                NormalParam = nt;
                Offset = off;
            }

            internal static OffsetPoint FromNormalParam(double normalT, double offset)
            {
                return new OffsetPoint(normalT, offset);
            }
            public Point3d GetPoint3d(Curve crv)
            {
                return crv.PointAt(crv.Domain.ParameterAt(NormalParam));
            }
            /// <summary>
            /// For the sample size, or when the cache is invalid, the parameter comes from the
            /// normalized parameter and the arc-length fraction is cached. For other sizes the
            /// point sits at the cached fraction of the graded curve's length. Example: NormalParam
            /// 0.5 on domain [0,10] gives t = 5; if the length up to 5 is 4 out of 10, then 0.4 is
            /// cached, and a graded curve places the point at 40% of its own length.
            /// </summary>
            public double GetParam(Curve curve, bool isSampleSize = true)
            {
                if (isSampleSize || m_normalLength < 0 || m_normalLength > 1)
                {
                    var t = curve.Domain.ParameterAt(NormalParam);
                    m_normalLength = curve.GetLength(new Interval(curve.Domain.T0, t)) / curve.GetLength();
                    return t;
                }
                else
                {
                    // Falls back to the normalized parameter when NormalizedLengthParameter
                    // reports failure.
                    if (curve.NormalizedLengthParameter(m_normalLength, out double t))
                        return t;
                    else return curve.Domain.ParameterAt(NormalParam);
                }
            }
            public void SetParam(double t, Curve crv)
            {
                NormalParam = crv.Domain.NormalizedParameterAt(t);
            }
        }

        public override DependantNode.NodePropertyCollection GetNodeProperties()
        {
            return new MarginNodeProperties();
        }

        /// <summary>
        /// Builds a preview margin only when the parent already has a preview curve, using the base
        /// size, and stores it under this node's document id.
        /// </summary>
        protected internal override bool FillWithPreview(ref Dictionary<Guid, Curve> previewDict)
        {
            if (previewDict.ContainsKey(ParentObjectId))
            {
                previewDict[RhinoId] = CreateGeometry(previewDict[ParentObjectId]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Property-grid view over the selected margin nodes in Nodes; every edit stores snapshots
        /// before changing any node.
        /// </summary>
        private class MarginNodeProperties : NodePropertyCollection
        {
            internal MarginNodeProperties()
            {
                CanFlip = true;
                TranslateProperty(nameof(Offset), I18n.Tr("Offset"), I18n.Tr("Margin"));
            }

            MarginNode GetMarginNode() => Nodes[0] as MarginNode;

            [Category("Margin"), DisplayName("Offset")]
            public double Offset
            {
                // Shows the first offset point of the first node. Setting it writes the same value
                // to every offset point of every selected node, which turns each of them into a
                // constant margin.
                get => GetMarginNode().OffsetPoints[0].Offset;
                set
                {
                    StoreSnapshots();
                    foreach (MarginNode node in Nodes)
                    {
                        foreach (var scope in node.OffsetPoints)
                        {
                            scope.Offset = value;
                        }
                    }
                }
            }

            /// <summary>
            /// Toggles the offset side of each selected node independently, so nodes that started
            /// on different sides stay different.
            /// </summary>
            public override void Flip()
            {
                StoreSnapshots();
                foreach (MarginNode node in Nodes)
                {
                    node.Flip = !node.Flip;
                }
            }
        }

        public override NodeSemantic GetNodeSemantic()
        {
            return NodeSemantic.Margin;
        }
    }
}
