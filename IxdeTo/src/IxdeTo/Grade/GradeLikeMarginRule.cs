using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino;

namespace IxdeTo.Grade
{
    public class GradeLikeMarginRule : GradeAnchorRule 
    {     
        public double TrimLow { get; private set; }
        public double TrimHigh { get; private set; }
        private bool? m_needToTrim = null;
        private List<SampledDistance> m_cachedDistance = null;

        public Guid MasterCurveId { get; set; } = Guid.Empty;

        public GradeLikeMarginRule() : base(null, null) { }

        public GradeLikeMarginRule(BaseCurveNode master, GradeCenter center) : base(center, null) {
            this.MasterCurveId = master.RhinoId;
        }

        public override List<string> GetUsedCenter() {
            return new List<string>() { Center };
        }

        public override void GetMasterCurves(GradeProcessor proc, System.Collections.Generic.HashSet<Guid> curveIds, HashSet<string> centerNames) {
            base.GetMasterCurves(proc, curveIds, centerNames);

            // Add the curve set a grade like
            curveIds.Add(MasterCurveId);

            // Check nested grading
            var masterNode = NodeRegistry.Get<BaseCurveNode>(proc.DocId, MasterCurveId);
            if (masterNode != null) {
                masterNode.AnchorRule.GetMasterCurves(proc, curveIds, centerNames);
            }
        }

        public bool NeedToTrim(Curve masterCrv, Curve slaveCrv) {
            // The trim decision is computed once and reused for later calls, whatever curves are
            // passed next time.
            if (!m_needToTrim.HasValue || m_needToTrim == null)
                CheckCurvesLength(masterCrv, slaveCrv);
            return m_needToTrim.Value;
        }

        /// <summary>
        /// Check and make both curve equal with clamping.  If the length between curves is differed,
        /// the method will automatically clamped it.  If it is already same (or is less than the given tolerance 10%), 
        /// </summary>
        /// <param name="master"></param>
        /// <param name="slave"></param>
        /// <returns></returns>
        private Curve CheckCurvesLength(Curve master, Curve slave) {

            // Check if need to clamp the long curve.
            double mLength = master.GetLength();
            double sLength = slave.GetLength();
                        
            // Trimming applies only when the master is more than 10% longer than the slave, for
            // example master 120 and slave 100 trims, master 105 does not.
            if (mLength - sLength > sLength * 0.1) {
                // Clamp Master curves with slave

                double tLow, tHigh;
                master = ClampCurve(master, slave, out tLow, out tHigh);

                // Equal parameters mean the slave ends project to one point on the master, so
                // there is no range to trim and the full master is kept.
                if (tLow != tHigh) {
                    this.TrimLow = tLow;
                    this.TrimHigh = tHigh;
                    m_needToTrim = true;
                }
                else {
                    m_needToTrim = false;
                }
            }
            else {
                m_needToTrim = false;
            }

            return master;
        }

        /// <summary>
        /// Calculate a list of direction points sampled from MasterCurve to the SlaveCurve.
        /// The method always sample the SlaveCurve, you can think it magnified the MasterCurve to perfect match shape of the SlaveCurve.
        /// </summary>
        /// <param name="master"></param>
        /// <param name="slave"></param>
        /// <param name="directionMatch">Whether Master and Slave curve's direction are consist</param>
        /// <param name="sampleCount">Total number of samples on the Slave curve</param>
        private List<SampledDistance> SampleDistance(Curve master, Curve slave, bool directionMatch, int sampleCount = 500, double tol = 0.1) {
            // Check the curves length and the need to clamp first.
            master = CheckCurvesLength(master, slave);

            //****************************************************
            // I: Analyze Sample Parameters
            // I.1: Adjust slave curve sample parameters to consider discontinuity.
            double t = slave.Domain.T0;
            List<double> discParams = new List<double>();
            // Collects every C1 break of the slave so corners can be kept as segment boundaries
            // when grading.
            while (slave.GetNextDiscontinuity(Continuity.C1_continuous, t, slave.Domain.T1, out t))
                discParams.Add(t);

            // I.2: Make samples of a desired count equal to caculated samples on two curve respectively.  
            double[] masterParams = master.DivideByCount(sampleCount, true);
            double[] slaveParams = slave.DivideByCount(sampleCount, true);
            if (masterParams == null || slaveParams == null)
                return null;
            var masterSampledParams = new List<double>(masterParams);
            var slaveSampledParams = new List<double>(slaveParams);

            if (!directionMatch) {
                slaveSampledParams.Reverse();
                discParams.Reverse();
            }

            // I.3: Project slave's sample points onto the master curve, and create SampleDirectionPoints.
            int discCount = 0;
            Func<double, double, bool, SampledDistance> getSample = (double slaveT, double masterT, bool corner) => {
                Point3d slavePt = slave.PointAt(slaveT);
                // Once the slave has corners, the evenly spaced master parameter is replaced by
                // the closest point to the slave point, so samples stay matched across corners.
                if (discParams.Count > 0)
                    master.ClosestPoint(slavePt, out masterT);
                Point3d projected = master.PointAt(masterT);
                var s = new SampledDistance() {
                    MasterNormalParam = master.Domain.NormalizedParameterAt(masterT),
                    Direction = (slavePt - projected),
                    IsCorner = corner
                };
                return s;
            };

            // Second sample process.
            var sampleResult = new List<SampledDistance>();
            for (int i = 0; i < slaveSampledParams.Count; i++) {
                double thisSlaveParam = slaveSampledParams[i];
                // The XOR flips the comparison when the slave samples run reversed, so the next
                // corner is still detected as it is passed.
                if (discCount < discParams.Count && discParams[discCount] <= thisSlaveParam ^ !directionMatch) {
                    // break the slave curve.
                    Point3d pt0 = slave.PointAt(thisSlaveParam);
                    Point3d pt1 = slave.PointAt(discParams[discCount]);
                    // Corners closer than the tolerance to the current sample are skipped but
                    // still counted, so they do not end up being tested again.
                    if (pt0.DistanceTo(pt1) >= tol) {
                        // Take the last point of previous sample the start point of a corner point
                        sampleResult[sampleResult.Count - 1] = getSample(discParams[discCount], masterSampledParams[i - 1], true);
                    }
                    discCount++;
                }

                sampleResult.Add(getSample(thisSlaveParam, masterSampledParams[i], false));
            }

            return sampleResult;
        }

        /// <summary>
        /// Clamp out the un-necessary part of the Curve.  
        /// Since most of the maker company has provided the perfect pattern, which means the slave is shorter (inner) 
        /// than master curve, sometimes quite short, the process is necessary to speed up distance sample.
        /// </summary>
        /// <param name="master">Master Curve</param>
        /// <param name="slave">Slave Curve</param>
        /// <returns>The clamped curve</returns>
        private static Curve ClampCurve(Curve master, Curve slave, out double tLow, out double tHigh) {
            tLow = tHigh = 0;
            if (!master.ClosestPoint(slave.PointAtStart, out var startT)) {
                return master;
            }
            if (!master.ClosestPoint(slave.PointAtEnd, out var endT)) {
                return master;
            }
            tLow = Math.Min(startT, endT);
            tHigh = Math.Max(startT, endT);

            if (tLow == tHigh) {
                return master;   // just in case...                
            }

            var clampedCrv = master.Trim(tLow, tHigh);
            if (clampedCrv == null) {
                return master;
            }
            return clampedCrv;
        }

        protected internal override Curve Grade(GradeProcessor proc, string targetSize, bool isUpper, Curve sampleSizeCurve) {
            if (proc.Table.SampleSizeName == targetSize)
                return sampleSizeCurve;

            var node = NodeRegistry.Get(proc.DocId, MasterCurveId) as BaseCurveNode;
            if (node == null || !node.IsValid) {
                Logger.Error("Grade like with invalid master curve");
                return sampleSizeCurve;
            }

            Curve masterCurve = node.GetCachedCurve();            
            bool directionMatch = Curve.DoDirectionsMatch(masterCurve, sampleSizeCurve);

            if (m_cachedDistance == null) {
                // About one sample per unit of length, so a 250 mm curve gives 250 divisions. The
                // result is cached until InvalidateCache is called.
                int sampleCount = Convert.ToInt32(sampleSizeCurve.GetLength()); // 1 per mm
                m_cachedDistance = SampleDistance(masterCurve, sampleSizeCurve, directionMatch, sampleCount);
                if (m_cachedDistance == null) {
                    Logger.Error("Grade like, impossible to subdivide curves.");
                    return sampleSizeCurve;
                }
            }

            // Grade preparation
            var targetCurve = node.GetPureCachedCurve(targetSize, false);
            // The target size curve is trimmed with the same parameters as the sample master, so
            // normalized sample parameters land on the matching part.
            if (m_needToTrim.HasValue && m_needToTrim.Value == true) {
                var trimmed = targetCurve.Trim(TrimLow, TrimHigh);
                if (trimmed != null)
                    targetCurve = trimmed;
            }
                        
            var pts = new List<Point3d>();            
            var segments = new List<Curve>();
            
            foreach (SampledDistance s in m_cachedDistance) {
                // Each point is the graded master point plus the offset that was measured on the
                // sample size, so the margin follows the master curve's change.
                Point3d masterGradedPt = targetCurve.PointAt(targetCurve.Domain.ParameterAt(s.MasterNormalParam));
                pts.Add(masterGradedPt + s.Direction);

                if (s.IsCorner) {
                    // A corner reached before two points exist makes no segment, and the point
                    // stays as the start of the current piece.
                    if (pts.Count < 2) continue;

                    if (!directionMatch)
                        pts.Reverse();

                    segments.Add(InterpolateCurve(pts, sampleSizeCurve.Degree));
                    pts.Clear();
                    // The corner point starts the next piece too, so neighbouring segments share
                    // an end and can be joined.
                    pts.Add(masterGradedPt + s.Direction);  // add previous point start the next session.
                }
            }
            // The final step.
            if (!directionMatch)
                pts.Reverse();

            // interpolate the last piece
            var last = InterpolateCurve(pts, sampleSizeCurve.Degree);
            if (last == null)
                return sampleSizeCurve;
            segments.Add(last);

            var joined = GeometryUtility.JoinCurves(segments, 0.01, false);
            // Anything other than a single joined curve means the pieces did not connect, and the
            // ungraded curve is returned.
            if (joined.Length != 1) {
                Logger.Error("Error joining curve result after grade like margin");
                return sampleSizeCurve;
            }
            return MarginNode.TrimSegmentSelfIsect(joined[0], sampleSizeCurve.IsClosed);
        }

        private Curve InterpolateCurve(List<Point3d> points, int degree, CurveKnotStyle knotStyle = CurveKnotStyle.Chord) {
            // eleminate points overlap
            for (int i = 0; i < points.Count; i++) {
                for (int j = i + 1; j < points.Count; j++) {
                    if (points[i].EpsilonEquals(points[j], 0.1))
                        points.RemoveAt(j--);
                }
            }

            return MathHelper.CreateInterpolatedCurve(points, degree, knotStyle);
        }

        internal override void InvalidateCache() {
            m_cachedDistance = null;
        }


        public override GradeAnchorRule CloneRule(GradeProcessor proc) {
            var master = NodeRegistry.Get<BaseCurveNode>(proc.DocId, MasterCurveId);
            var gcenter = proc.GetCenter(this.m_center);
            return new GradeLikeMarginRule(master, gcenter);
        }

        public override bool IsRuleValid(GradeProcessor proc) {
            var pnode = NodeRegistry.Get(proc.DocId, MasterCurveId);
            return pnode != null && pnode.IsValid && base.IsRuleValid(proc);
        }


        #region private stucture
        /// <summary>
        /// Relate to the NURBS curve after Matching Parameter analysis, 
        /// with fields that enable the process of GRADE LIKE ANCHOR.                
        /// </summary>
        private struct SampledDistance
        {
            /// <summary>
            /// The distance point from the SampleSizeCurve of Master Curve.
            /// </summary>
            public double MasterNormalParam;
            /// <summary>
            /// Directional Vector srores the displacement vector from Projected Master sample point toward the Slave sample point.
            /// </summary>
            public Vector3d Direction;
            /// <summary>
            /// IsCorner indicate DirectionPoint is a corner break point, determine whether or not Grade Like Anchor Method 
            /// will create corner on it's corresponding pattern.
            /// </summary>
            public bool IsCorner;
        }
        #endregion


        #region IO
        protected override void Read(IInputArchive archive, uint version) {
            base.Read(archive, version);
            this.MasterCurveId = archive.ReadGuid();
            // A loaded rule may point to a different master, so cached samples must not survive a
            // read.
            this.InvalidateCache();
        }

        protected override void Write(IOutputArchive archive) {
            base.Write(archive);
            archive.WriteGuid(MasterCurveId);            
        }
        #endregion
    }
}
