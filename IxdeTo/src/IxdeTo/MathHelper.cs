/*
 * Static geometry and math helpers built on RhinoCommon: planar offset directions from curve
 * tangents, linear and Hermite interpolation, arc-length sampling with a covariance-based
 * principal direction, mapping parameters and distances from one curve onto another, and curve
 * interpolation, extension and averaging. The methods keep no state and share only the tolerance
 * constants. GetPrincipalDirection feeds Sample's points into a scatter matrix and solves it with
 * PrincipalEigenvector. The reparametrization methods first fetch each PatternNode's cached curve
 * and return 0 when either is null. CrispinInterpolate and AverageCurve both force an odd
 * interpolation degree before building curves.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace IxdeTo
{
    /// <summary>
    ///     Generic math helpers: vector/curve math, parameterization transforms,
    ///     area/bounds inquiry, curve interpolation, and small collection helpers.
    /// </summary>
    public static class MathHelper
    {
        public const double HalfPi = Math.PI / 2.0;
        /// <summary>
        /// Three quarter turns; rotating by this about Z turns a vector a quarter turn clockwise,
        /// the opposite side from HalfPi.
        /// </summary>
        public const double ThreeHalfPi = Math.PI + HalfPi;
        /// <summary>
        /// Used as the offset and fitting tolerance and the intersection tolerance in AverageCurve.
        /// </summary>
        public const double Tolerance = 0.01;
        /// <summary>
        /// Maximum search distance for the fast ClosestPoint attempts in Reparametrize and
        /// ReparametrizeDistance.
        /// </summary>
        public const double ClosePointTolerance = 0.1;
        public const double IntersectionTolerance = 0.01;
        public const double HighTolerance = 0.001;

        /// <summary>
        /// Drops the tangent's Z so the result lies in the XY plane, then turns it a quarter turn
        /// about Z, to the left for HalfPi or the right when flipped, and unitizes it; e.g. a
        /// tangent of (1,0,0) gives (0,1,0), or (0,-1,0) with flip.
        /// </summary>
        public static Vector3d GetOffsetVector(Curve curve, double t, bool flip = false)
        {
            var tangent = curve.TangentAt(t);
            tangent.Z = 0;
            tangent.Rotate(flip ? ThreeHalfPi : HalfPi, Vector3d.ZAxis);
            tangent.Unitize();
            return tangent;
        }

        /// <summary>
        /// normalT is a fraction of the curve's domain, not of its length: for a domain of [2,6],
        /// 0.25 maps to parameter 3.
        /// </summary>
        public static Vector3d GetOffsetVecWithNormalParam(Curve crv, double normalT, bool flip)
        {
            var t0 = crv.Domain.ParameterAt(normalT);
            return GetOffsetVector(crv, t0, flip);
        }

        /// <summary>
        /// AreaMassProperties.Compute returns null when it cannot compute an area, and that case is
        /// reported as area 0.
        /// </summary>
        public static double CurveArea(Curve curve)
        {
            var props = AreaMassProperties.Compute(curve);
            return props != null ? props.Area : 0;
        }

        /// <summary> Linear interpolation between <paramref name="fst" /> and <paramref name="snd" />. </summary>
        public static double Lerp(double fst, double snd, double amount) => fst * (1 - amount) + snd * amount;

        /// <summary> Cubic Hermite interpolation between start/end <paramref name="value1" />/<paramref name="value2" /> with tangents. </summary>
        public static double Hermite(double value1, double tangent1, double value2, double tangent2, double amount)
        {
            // Local copies keep the expanded cubic below readable.
            double v1 = value1, v2 = value2, t1 = tangent1, t2 = tangent2, s = amount, result;
            var sCube = s * s * s;
            var sSquared = s * s;
            // The endpoints return the inputs exactly. Otherwise it evaluates the expanded Hermite
            // cubic; e.g. values 0 and 1 with zero tangents at s 0.5 give -2*0.125 + 3*0.25 = 0.5.
            if (amount == 0.0)
                result = value1;
            else if (amount == 1.0)
                result = value2;
            else
                result = (2 * v1 - 2 * v2 + t2 + t1) * sCube + (3 * v2 - 3 * v1 - 2 * t1 - t2) * sSquared +
                         t1 * s + v1;
            return result;
        }

        // ---------------------------------------------------------------------
        // Sampling
        // ---------------------------------------------------------------------

        internal static List<Point3d> Sample(this Curve self, int pointCount)
        {
            // Steps are by normalized arc length, so the points are evenly spaced along the curve
            // regardless of its parameterization; pointCount 4 samples at 0, 0.25, 0.5, 0.75 and
            // 1.
            var samples = new List<Point3d>();
            var step = 1.0 / pointCount;
            for (var t = 0.0; t <= 1.0; t += step)
            {
                samples.Add(self.PointAtNormalizedLength(t));
            }

            return samples;
        }

        // ---------------------------------------------------------------------
        // 3x3 matrix power iteration (used for curve principal direction).
        // ---------------------------------------------------------------------

        private static void SetElementAt(ref Vector3d self, int index, double value)
        {
            // Takes the vector by ref because Vector3d is a struct and a by-value copy would drop
            // the write. Index 0 is X, 1 is Y, and every other index writes Z.
            switch (index)
            {
                case 0:
                    self.X = value;
                    break;
                case 1:
                    self.Y = value;
                    break;
                default:
                    self.Z = value;
                    break;
            }
        }

        /// <summary>
        /// Mirrors SetElementAt: 0 reads X, 1 reads Y, and any other index reads Z.
        /// </summary>
        private static double ElementAt(this Vector3d self, int index)
        {
            switch (index)
            {
                case 0: return self.X;
                case 1: return self.Y;
                default: return self.Z;
            }
        }

        /// <summary>
        /// Power iteration: repeatedly multiplies the current unit estimate by A and renormalizes,
        /// so it turns toward the eigenvector of the largest eigenvalue. With A = diag(4,1,0),
        /// (1,1,1) becomes (4,1,0)/√17 after one step and nears (1,0,0) as the powers of 4 grow.
        /// </summary>
        private static Vector3d PrincipalEigenvector(Matrix A, uint iterations = 1000)
        {
            var vector = new Vector3d(1.0, 1.0, 1.0);
            var result = new Vector3d(0.0, 0.0, 0.0);
            // Ends early once the estimate stops changing, otherwise after the given number of
            // rounds.
            for (uint i = 0; i < iterations; ++i)
            {
                // Row j of A dotted with the current estimate; result[j] is reset first because
                // result is reused between rounds.
                for (var j = 0; j < 3; ++j)
                {
                    SetElementAt(ref result, j, 0.0);
                    for (var k = 0; k < 3; ++k)
                        SetElementAt(ref result, j,
                            ElementAt(result, j) + A[j, k] * ElementAt(vector, k));
                }

                var invMagnitude = 1.0 / result.Length;
                var final = result * invMagnitude;
                // double.Epsilon is the smallest positive double, so this break fires only when
                // two estimates practically coincide. On a break, vector still holds the previous
                // estimate, which is the one returned.
                if ((final - vector).SquareLength < double.Epsilon) break;
                vector = final;
            }

            return vector;
        }

        /// <summary>
        ///     Estimate the principal direction of a curve, using its sampled points and
        ///     power iteration of their covariance matrix.
        /// </summary>
        public static Vector3d GetPrincipalDirection(Curve curve)
        {
            // Uses one sample per whole unit of length plus the start point; a curve 10.7 long
            // gives pointCount 10 and 11 samples. The centroid is their mean.
            var curveLength = curve.GetLength();
            var samples = Sample(curve, (int) Math.Floor(curveLength));
            var centroid = new Point3d(0, 0, 0);
            foreach (var p in samples) centroid += p;
            centroid /= samples.Count;

            // Zeroes every entry before the sums below add into them.
            var matrix = new Matrix(3, 3);
            matrix[0, 0] = 0;
            matrix[0, 1] = 0;
            matrix[0, 2] = 0;
            matrix[1, 0] = 0;
            matrix[1, 1] = 0;
            matrix[1, 2] = 0;
            matrix[2, 0] = 0;
            matrix[2, 1] = 0;
            matrix[2, 2] = 0;
            // Accumulates the scatter matrix Σ v·vᵀ. It is symmetric, so each off-diagonal product
            // is added to both mirrored entries. The sign of v does not matter because every term
            // is a product of two of its components. Leaving the sum undivided by the sample count
            // scales the eigenvalues but not the eigenvectors.
            foreach (var p in samples)
            {
                var v = centroid - p;
                matrix[0, 0] += v.X * v.X;
                matrix[1, 1] += v.Y * v.Y;
                matrix[2, 2] += v.Z * v.Z;
                var vXy = v.X * v.Y;
                matrix[0, 1] += vXy;
                matrix[1, 0] += vXy;
                var vXz = v.X * v.Z;
                matrix[0, 2] += vXz;
                matrix[2, 0] += vXz;
                var vYZ = v.Y * v.Z;
                matrix[1, 2] += vYZ;
                matrix[2, 1] += vYZ;
            }

            // The dominant eigenvector is the direction of greatest spread of the samples. Its
            // sign follows the (1,1,1) start vector of the iteration, not the curve's direction.
            var principal = PrincipalEigenvector(matrix);
            principal.Unitize();
            return principal;
        }

        // ---------------------------------------------------------------------
        // Reparameterization between paths
        // ---------------------------------------------------------------------

        public static double Reparametrize(double startT, PatternNode oldNode, PatternNode newNode,
            bool useClosestPoint = false)
        {
            var oldCrv = oldNode.GetCachedCurve();
            if (oldCrv == null)
            {
                return 0;
            }

            var newCrv = newNode.GetCachedCurve();
            if (newCrv == null)
            {
                return 0;
            }

            // Closest-point mode maps by position instead of by parameter, for curves whose shapes
            // differ.
            if (useClosestPoint)
            {
                var point = oldCrv.PointAt(startT);
                if (!newCrv.ClosestPoint(point, out var parameter, ClosePointTolerance))
                    // if command didnt work using the tolerance, try to get the closest point
                    // anyway. But dont just always try to get the closest point without tolerance
                    // since its a significantly slower operation
                    newCrv.ClosestPoint(point, out parameter);
                return parameter;
            }
            else
            {
                var oldDomain = oldCrv.Domain;
                var newDomain = newCrv.Domain;
                // Maps startT proportionally between the two domains: old [0,10], new [5,25] and
                // startT 4 give 5 + 4/10·20 = 13. This proportion is in parameter space, not arc
                // length.
                return newDomain.Min + (startT - oldDomain.Min) / oldDomain.Length * newDomain.Length;
            }
        }

        /// <summary>
        /// Same null handling as Reparametrize, but always maps by closest point with no distance
        /// limit.
        /// </summary>
        public static double ReparamToClosestPoint(double startT, PatternNode oldNode, PatternNode newNode)
        {
            var oldCrv = oldNode.GetCachedCurve();
            if (oldCrv == null)
            {
                return 0;
            }

            var newCrv = newNode.GetCachedCurve();
            if (newCrv == null)
            {
                return 0;
            }

            return ReparamToClosestPoint(startT, oldCrv, newCrv);
        }

        public static double ReparamToClosestPoint(double startT, Curve oldCrv, Curve newCrv)
        {
            // Searches with no distance limit; if the search fails, 0 is returned, which is also
            // the start parameter of many curves.
            if (!newCrv.ClosestPoint(oldCrv.PointAt(startT), out var startParam))
                return 0;

            return startParam;
        }

        public static double ReparametrizePercentage(double percentage,
            Curve oldCrv, Curve newCrv, PatternNode oldAncestor, PatternNode newAncestor, bool isJoin)
        {
            // Values outside [0,1] are passed through unchanged.
            if (percentage < 0 || percentage > 1) return percentage;
            var param = 0.0;
            // Converts the length fraction on oldCrv to a parameter, maps it onto newAncestor's
            // cached curve (by closest point when isJoin), and then measures arc length on newCrv
            // from its domain start to that parameter as a fraction of newCrv's total length.
            oldCrv.NormalizedLengthParameter(percentage, out param);
            param = Reparametrize(param, oldAncestor, newAncestor, isJoin);
            return newCrv.GetLength(new Interval(newCrv.Domain.Min, param)) / newCrv.GetLength();
        }

        /// <summary>
        ///     Returns the new distance (on <paramref name="newCrv" />) corresponding to
        ///     <paramref name="oldDistance" /> along <paramref name="oldCrv" />.
        /// </summary>
        public static double ReparametrizeDistance(double oldDistance,
            Curve oldCrv, Curve newCrv, bool isJoin, bool fromStart = true)
        {
            // Join mode locates the point at oldDistance (measured from the end when fromStart is
            // false), snaps it onto newCrv within ClosePointTolerance, and returns the arc length
            // from newCrv's start, or to its end, up to that point.
            if (isJoin)
            {
                var pStart = oldCrv.PointAtLength(fromStart ? oldDistance : oldCrv.GetLength() - oldDistance);
                newCrv.ClosestPoint(pStart, out var param, ClosePointTolerance);
                return newCrv.GetLength(fromStart
                    ? new Interval(newCrv.Domain.T0, param)
                    : new Interval(param, newCrv.Domain.T1));
            }

            // Otherwise the distance is scaled by the length ratio and mirrored when the curves
            // run in opposite directions: lengths 10 and 20 with distance 3 give 6, or
            // (10-3)/10·20 = 14 when reversed.
            var crvLength = oldCrv.GetLength();
            if (!Curve.DoDirectionsMatch(oldCrv, newCrv))
                oldDistance = crvLength - oldDistance;
            return oldDistance / crvLength * newCrv.GetLength();
        }

        // ---------------------------------------------------------------------
        // Misc small geometry helpers
        // ---------------------------------------------------------------------

        public static BoundingBox Union(BoundingBox fst, BoundingBox snd)
        {
            // Takes the per-axis minimum and maximum of the two boxes without checking either
            // box's IsValid.
            return new BoundingBox(new Point3d(
                    Math.Min(fst.Min.X, snd.Min.X),
                    Math.Min(fst.Min.Y, snd.Min.Y),
                    Math.Min(fst.Min.Z, snd.Min.Z)),
                new Point3d(
                    Math.Max(fst.Max.X, snd.Max.X),
                    Math.Max(fst.Max.Y, snd.Max.Y),
                    Math.Max(fst.Max.Z, snd.Max.Z)
                ));
        }

        /// <summary>
        /// The result also spans any gap between the inputs: [0,2] and [5,6] give [0,6].
        /// </summary>
        public static Interval MergeIntervals(Interval a, Interval b)
        {
            var t0 = a.T0 < b.T0 ? a.T0 : b.T0;
            var t1 = a.T1 > b.T1 ? a.T1 : b.T1;
            return new Interval(t0, t1);
        }

        /// <summary>
        /// Per-axis minimum, which can differ from both inputs: (1,5,0) and (3,2,0) give (1,2,0).
        /// </summary>
        public static Point3d Min(Point3d a, Point3d b)
        {
            return new Point3d(
                Math.Min(a.X, b.X),
                Math.Min(a.Y, b.Y),
                Math.Min(a.Z, b.Z)
            );
        }

        public static Curve CrispinInterpolate(List<Point3d> points)
        {
            // Removes near-duplicate neighbours (within 0.0001) from the caller's list in place
            // before interpolating.
            var ii = 0;
            do
            {
                if (points[ii].EpsilonEquals(points[ii + 1], 0.0001)) points.RemoveAt(ii);
                ii++;
            } while (ii < points.Count - 1);

            // Interpolation needs at least two distinct points, so fewer than two returns null.
            if (points.Count < 2) return null;

            // Degree-3 interpolation with chord-length knot spacing.
            var crvDeg3K1 = CreateInterpolatedCurve(points, 3, CurveKnotStyle.Chord);
            if (crvDeg3K1 == null) return null;

            var nCrvDeg3K1 = crvDeg3K1.ToNurbsCurve();

            // The second and second-to-last control points shape the tangents at the ends.
            var cpStart = nCrvDeg3K1.Points[1];
            var cpEnd = nCrvDeg3K1.Points[nCrvDeg3K1.Points.Count - 2];

            // If either projection fails, the plain interpolated curve is returned unmodified.
            var tStart = 0.0;
            if (!nCrvDeg3K1.ClosestPoint(cpStart.Location, out tStart)) return nCrvDeg3K1;
            var tEnd = 0.0;
            if (!nCrvDeg3K1.ClosestPoint(cpEnd.Location, out tEnd)) return nCrvDeg3K1;

            var ptMovedStart = nCrvDeg3K1.PointAt(tStart);
            var ptMovedEnd = nCrvDeg3K1.PointAt(tEnd);

            // Each control point is moved onto the curve at its own closest point, keeping its
            // weight, which pulls the end segments toward the curve.
            nCrvDeg3K1.Points.SetPoint(1, ptMovedStart.X, ptMovedStart.Y, ptMovedStart.Z, cpStart.Weight);
            nCrvDeg3K1.Points.SetPoint(nCrvDeg3K1.Points.Count - 2, ptMovedEnd.X, ptMovedEnd.Y,
                ptMovedEnd.Z, cpEnd.Weight);
            return nCrvDeg3K1;
        }

        /// <summary>
        /// Rhino's line extension is tried first. If it returns null, tangent line segments of
        /// length amount are built (forward at the end, backward at the start) and joined onto the
        /// curve.
        /// </summary>
        public static Curve ExtendByLine(Curve crv, CurveEnd end, double amount)
        {
            var output = crv.Extend(end, amount, CurveExtensionStyle.Line);
            if (output != null) return output;
            var crvs = new List<Curve> {crv};

            if (end == CurveEnd.End || end == CurveEnd.Both)
            {
                var line = new LineCurve(crv.PointAtEnd, crv.PointAtEnd + crv.TangentAtEnd * amount);
                crvs.Add(line);
            }

            if (end == CurveEnd.Start || end == CurveEnd.Both)
            {
                var line = new LineCurve(crv.PointAtStart, crv.PointAtStart - crv.TangentAtStart * amount);
                crvs.Add(line);
            }

            var extendedCrv = Curve.JoinCurves(crvs);
            // Only the first joined piece is returned; if joining yields nothing, the input curve
            // is returned.
            return extendedCrv.Length != 0 ? extendedCrv[0] : crv;
        }

        /// <summary>
        /// Fewer than two points logs an error and returns null. An even degree is raised to the
        /// next odd one, e.g. 2 becomes 3.
        /// </summary>
        public static Curve CreateInterpolatedCurve(List<Point3d> pts, int degree = 3,
            CurveKnotStyle knotStyle = CurveKnotStyle.Uniform)
        {
            if (pts.Count < 2)
            {
                Logger.Error("Trying to create a curve with less than two points");
                return null;
            }

            if (degree % 2 == 0) degree++;

            return Curve.CreateInterpolatedCurve(pts, degree, knotStyle);
        }

        /// <summary> Return an <see cref="Curve" /> between <paramref name="fst" /> and <paramref name="snd" />. </summary>
        public static Curve AverageCurve(Curve fst, Curve snd, double percent = 0.5)
        {
            // The sample count is about one point per two units of fst's length. maxStep is 5% of
            // baseStep.
            var approxNrOfPoints = Convert.ToInt32(fst.GetLength()) / 2;
            var baseStep = 1.0 / approxNrOfPoints;
            var maxStep = 0.05 * baseStep;
            var line0 = new LineCurve(fst.PointAtStart, snd.PointAtStart);
            var line1 = new LineCurve(fst.PointAtEnd, snd.PointAtEnd);

            var points = new List<Point3d>();
            var t = 0.0;

            // Uses the end with the smaller gap between the curves. fst is offset toward snd by
            // percent of that gap and snd toward fst by the rest; e.g. gaps of 10 and 4 with
            // percent 0.3 offset by 1.2 and 2.8. Both offset results are used only when each is a
            // single curve, with snd reversed if the curves run in opposite directions.
            var aD = percent;
            var bD = 1 - percent;
            var vA = fst.PointAtStart - snd.PointAtStart;
            var vB = fst.PointAtEnd - snd.PointAtEnd;
            var movedCrvBasePoint = snd.PointAtStart;
            var finalTransformationPoint = fst.PointAtStart;
            var offsetDistanceA = vA.Length * aD;
            var offsetDistanceB = vA.Length * bD;
            if (vA.Length > vB.Length)
            {
                offsetDistanceA = vB.Length * aD;
                offsetDistanceB = vB.Length * bD;
                movedCrvBasePoint = snd.PointAtEnd;
                finalTransformationPoint = fst.PointAtEnd;
            }

            var crvAa = fst.Offset(movedCrvBasePoint, Vector3d.ZAxis, offsetDistanceA, Tolerance,
                CurveOffsetCornerStyle.Sharp);
            var crvBa = snd.Offset(finalTransformationPoint, Vector3d.ZAxis, offsetDistanceB, Tolerance,
                CurveOffsetCornerStyle.Sharp);
            if (crvAa.Length == 1 && crvBa.Length == 1)
            {
                fst = crvAa[0];
                snd = crvBa[0];
                if (!Curve.DoDirectionsMatch(fst, snd)) snd.Reverse();
            }

            // Both curves are sampled at the same domain fraction, not the same arc length, and
            // each point sits at percent along the segment from fst to snd.
            while (t <= 1)
            {
                var tA = fst.Domain.ParameterAt(t);
                var tB = snd.Domain.ParameterAt(t);
                var ptA = fst.PointAt(tA);
                var vAb = snd.PointAt(tB) - ptA;
                var point = ptA + vAb * percent;
                points.Add(point);
                var curvA = fst.CurvatureAt(tA);
                var curvB = snd.CurvatureAt(tB);
                var mC = Math.Max(curvA.Length, curvB.Length);

                // The step is scaled by 0.01 over the larger of the two curvatures, then clamped
                // by RhinoMath.Clamp between baseStep and maxStep.
                t += RhinoMath.Clamp(baseStep * (0.01 / mC), baseStep, maxStep);
            }

            // Adds the blended end point, since the last step overshoots 1 and would otherwise
            // skip the ends.
            if (t > 1)
            {
                var vAb = snd.PointAtEnd - fst.PointAtEnd;
                points.Add(fst.PointAtEnd + vAb * percent);
            }

            // Interpolation uses an odd degree: an even degree is lowered by one, to no less than
            // 1, e.g. 2 becomes 1.
            var degree = fst.Degree;
            if (degree % 2 == 0) degree = Math.Max(1, degree - 1);

            var outCrv = Curve.CreateInterpolatedCurve(points, degree);

            var pointsUpdated = false;
            var appendPoints = false;
            // Interval is a struct, so this copy is edited and only later applied by Trim.
            var crvDomain = outCrv.Domain;
            CurveIntersections intersections;
            // If the result crosses the start connector anywhere short of snd's start point, its
            // start is trimmed to the first crossing. If there is no crossing, the point at
            // percent along the connector is prepended and the curve is rebuilt.
            if (FastIntersection.CurveCurve(outCrv, line0, Tolerance, Tolerance, out intersections))
            {
                var intersectionEvent = intersections[0];
                if (intersectionEvent.ParameterB < line0.Domain.T1)
                {
                    crvDomain.T0 = intersectionEvent.ParameterA;
                    pointsUpdated = true;
                }
            }
            else
            {
                points.Insert(0, line0.PointAtNormalizedLength(percent));
                appendPoints = true;
            }

            // The same treatment at the end: trim to the first crossing with the end connector, or
            // append the blended end point.
            if (FastIntersection.CurveCurve(outCrv, line1, Tolerance, Tolerance, out intersections))
            {
                var intersectionEvent = intersections[0];
                if (intersectionEvent.ParameterB < line1.Domain.T1)
                {
                    crvDomain.T1 = intersectionEvent.ParameterA;
                    pointsUpdated = true;
                }
            }
            else
            {
                points.Add(line1.PointAtNormalizedLength(percent));
                appendPoints = true;
            }

            if (appendPoints)
                // create new outcrv that includes start/end points
                outCrv = Curve.CreateInterpolatedCurve(points, degree);
            if (pointsUpdated) // trim outcrv based on new domain
                outCrv = outCrv.Trim(crvDomain);
            // Refits the result to fst's degree within Tolerance.
            return outCrv.Fit(fst.Degree, Tolerance, 0);
        }

        /// <summary> Use line to extend the ends of two curve until they connect. </summary>
        /// <returns> True if output curves have been created successfully; false otherwise. </returns>
        public static bool ConnectCurves(Curve crvA, CurveEnd endA, Curve crvB, CurveEnd endB, out Curve outputA,
            out Curve outputB)
        {
            var endPtA = crvA.PointAtStart;
            var endVecA = crvA.TangentAtStart;
            if (endA == CurveEnd.End)
            {
                endPtA = crvA.PointAtEnd;
                endVecA = crvA.TangentAtEnd;
            }

            var endPtB = crvB.PointAtStart;
            var endVecB = crvB.TangentAtStart;
            if (endB == CurveEnd.End)
            {
                endPtB = crvB.PointAtEnd;
                endVecB = crvB.TangentAtEnd;
            }

            // Each line starts at the chosen end and runs along that end's tangent.
            var lineA = new Line(endPtA, endVecA);
            var lineB = new Line(endPtB, endVecB);
            // LineLine treats both lines as infinite and returns their closest points, failing for
            // parallel lines; each curve is then smoothly extended to its own closest point, and
            // both outputs are null on failure.
            if (Intersection.LineLine(lineA, lineB, out var tA, out var tB))
            {
                outputA = crvA.Extend(endA, CurveExtensionStyle.Smooth, lineA.PointAt(tA));
                outputB = crvB.Extend(endB, CurveExtensionStyle.Smooth, lineB.PointAt(tB));
                return true;
            }

            outputA = null;
            outputB = null;
            return false;
        }

        /// <summary>
        /// Open curves whose ends lie within 0.01 of each other also count as closed.
        /// </summary>
        public static bool IsAlmostClosed(this Curve crv)
        {
            if (!crv.IsClosed)
                return crv.PointAtStart.EpsilonEquals(crv.PointAtEnd, 0.01);
            return true;
        }

        /// <summary>
        /// Returns default for an empty list (null for reference types). On ties, the earliest item
        /// wins.
        /// </summary>
        public static T Min<T>(this List<T> list) where T : IComparable
        {
            if (list.Count == 0) return default;

            var result = list[0];
            foreach (var item in list)
                if (item.CompareTo(result) < 0)
                    result = item;
            return result;
        }

        /// <summary>
        /// Returns default for an empty list. On ties, the earliest item wins.
        /// </summary>
        public static T Max<T>(this List<T> list) where T : IComparable
        {
            if (list.Count == 0) return default;

            var result = list[0];
            foreach (var item in list)
                if (item.CompareTo(result) > 0)
                    result = item;
            return result;
        }
    }
}
