/*
 * Grades a curve by scaling it about its center, then sliding it so a point on it keeps its
 * sample-size distance to a point on a locking curve. AnchorPoints[0] gives the normalized
 * parameter on the locking curve and AnchorPoints[1] the one on this curve. When the locking node
 * is missing or invalid, only the scale is applied. The locking id is persisted after the base
 * data.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace IxdeTo.Grade
{
    /// <summary>
    /// Keep a point of the selected piece on its initial position relative
    /// to a selected crv.
    /// </summary>
    public class LockDistanceAnchorRule : GradeAnchorRule
    {
        /// <summary>
        /// Id of the node whose curve the distance is kept to.
        /// </summary>
        public Guid LockingId { get; set; }

        public LockDistanceAnchorRule(GradeCenter center, List<GradeAnchorPoint> anchors, Guid masterCrvId) :
            base(center, anchors)
        {
            LockingId = masterCrvId;
        }

        public LockDistanceAnchorRule() :
            base(null, null) { /* For Persistency */ }

        public override List<string> GetUsedCenter()
        {
            return new List<string>() { Center };
        }

        public override void GetMasterCurves(GradeProcessor proc, HashSet<Guid> curveIds, HashSet<string> centerNames)
        {
            base.GetMasterCurves(proc, curveIds, centerNames);

            // The locking curve counts as a master curve, and so do its own masters, found through
            // its anchor rule.
            curveIds.Add(LockingId);

            BaseCurveNode otherCrv = NodeRegistry.Get<BaseCurveNode>(proc.DocId, LockingId);
            if (otherCrv != null)
                otherCrv.AnchorRule.GetMasterCurves(proc, curveIds, centerNames);
        }

        protected internal override Curve Grade(GradeProcessor proc, string targetSize, bool isUpper, Curve sampleSizeCurve)
        {
            GradeCenter cntr = proc.GetCenter(Center, isUpper);

            Plane scalePlane = cntr.GetScalePlane();
            Point2d scaleAmount = proc.GetScaleFactor(isUpper, targetSize, cntr, AnchorMode.AnchorXY, 1);
            // Z factor 0 flattens the curve onto the scale plane; the X and Y factors come from
            // AnchorXY mode with amount 1.
            Transform scaling = Transform.Scale(scalePlane, scaleAmount.X, scaleAmount.Y, 0);

            NurbsCurve newCrv = sampleSizeCurve.ToNurbsCurve();
            newCrv.Transform(scaling);

            PatternNode curveComp = NodeRegistry.Get<PatternNode>(proc.DocId, LockingId);
            if (curveComp is not { IsValid: true})
            {
                return newCrv;
            }

            Curve otherCrv = curveComp.GetCachedCurve();
            Point3d otherPt = otherCrv.PointAt(otherCrv.Domain.ParameterAt(AnchorPoints[0].NormalParam));
            Point3d otherCurvePoint = sampleSizeCurve.PointAt(sampleSizeCurve.Domain.ParameterAt(AnchorPoints[1].NormalParam));
            // Distance between the two anchor points at sample size, which the graded curve must
            // keep.
            double protoDist = otherPt.DistanceTo(otherCurvePoint);

            Curve otherCurvePrtnc = curveComp.GetPureCachedCurve(targetSize);
            Point3d otherCrvPt = otherCurvePrtnc.PointAt(otherCurvePrtnc.Domain.ParameterAt(AnchorPoints[0].NormalParam));
            Point3d newCurvePt = newCrv.PointAt(newCrv.Domain.ParameterAt(AnchorPoints[1].NormalParam));

            Vector3d vec = otherCrvPt - newCurvePt;
            double dist = vec.Length;
            vec.Unitize();
            // Moves along the line between the graded points by the change in distance. Example:
            // protoDist 10 and dist 14 move the curve 4 toward the locking point, leaving 10.
            newCrv.Translate(vec * (dist - protoDist));

            return newCrv;
        }

        public override GradeAnchorRule CloneRule(GradeProcessor proc)
        {
            return new LockDistanceAnchorRule(proc.GetCenter(m_center), AnchorPoints, LockingId);
        }

        public override bool IsRuleValid(GradeProcessor proc)
        {
            var node = NodeRegistry.Get<PatternNode>(proc.DocId, LockingId);
            return node != null && node.IsValid && base.IsRuleValid(proc);
        }

        protected override void Read(IInputArchive archive, uint version)
        {
            base.Read(archive, version);

            // Files older than 2018R1 hold no locking id, so it stays Guid.Empty; Write always
            // stores it.
            if (version >= Persistency.Version2018R1)
            {
                LockingId = archive.ReadGuid();
            }
        }

        protected override void Write(IOutputArchive archive)
        {
            base.Write(archive);

            archive.WriteGuid(LockingId);
        }
    }
}
