using System;
using System.Collections.Generic;
using System.Linq;
using SimpleJSON;
using Rhino.Geometry;

namespace IxdeTo.Grade
{
    /// <summary>
    /// Represents the anchor mode for scaling operations in a Simple Anchor Rule.
    /// </summary>
    public enum AnchorMode
    {
        AnchorX = 1,
        AnchorY = 2,
        AnchorXY = 3
    }
    /// <summary>
    /// Represents a simple anchor rule in the Grade system.
    /// This rule uses a single center and scales curves proportionally.
    /// </summary>
    public class SimpleAnchorRule : GradeAnchorRule
    {
        /// <summary>
        /// When exactly one anchor point is set, its mode overrides the stored mode, so setting
        /// Mode has no visible effect in that case.
        /// </summary>
        public AnchorMode Mode
        {
            get
            {
                if (m_anchorPoints != null && m_anchorPoints.Count == 1)
                {
                    return m_anchorPoints[0].Mode;
                }
                return m_anchorMode;
            }
            set
            {
                m_anchorMode = value;
            }
        }
        AnchorMode m_anchorMode = AnchorMode.AnchorXY;
        /// <summary>
        /// Anchor points are kept ordered by NormalParam; the multi-anchor path in Grade relies on
        /// this order.
        /// </summary>
        public SimpleAnchorRule(GradeCenter center, List<GradeAnchorPoint> anchors) : base(center, anchors)
        {
            if (anchors != null)
            {
                m_anchorPoints.Sort((a, b) => a.NormalParam.CompareTo(b.NormalParam));
            }
        }

        public SimpleAnchorRule() : base(null, null)
        {
        }

        public override List<string> GetUsedCenter()
        {
            return new List<string>() { Center };
        }

        /// <summary>
        /// Grades the curve using the simple anchor rule.
        /// Scales the curve based on the anchor center and size increments.
        /// </summary>
        /// <param name="proc">The Grade Processor containing anchor information</param>
        /// <param name="targetSize">The target size to grade to</param>
        /// <param name="isUpper">True if this is for the upper pattern</param>
        /// <param name="sampleSizeCurve">The original curve at sample size</param>
        /// <returns>The graded curve</returns>
        protected internal override Curve Grade(GradeProcessor proc, string targetSize, bool isUpper, Curve sampleSizeCurve)
        {
            // If the named centre cannot be resolved, grading falls back to the upper or sole
            // centre and applies no translation, only scaling.
            var center = proc.GetCenter(m_center, isUpper);
            bool centerFound = center != null;
            Vector3d delta = Vector3d.Zero;
            if (center == null)
            {
                center = proc.UpperCenter;
                // For sole curves the sole centre is preferred, but the upper centre is kept when
                // no sole centre exists.
                if (!isUpper && proc.SoleCenter != null)
                {
                    center = proc.SoleCenter;
                }
            }
            else
            {
                // The translation is the centre's graded position minus its sample position, e.g.
                // a centre moving from (10,0) to (12,1) shifts the curve by (2,1).
                delta = center.GetGradedPosition(proc, targetSize, isUpper) - center.Position;
            }

            // Without any centre the scale is taken about the world origin in the XY plane.
            Plane scalePlane = center != null ? center.GetScalePlane() : new Plane(Point3d.Origin, Vector3d.ZAxis);

            bool isApplySimple = false;
            double expScale = 1.0;
            // Zero or one anchor point means plain scaling; a single anchor also supplies its
            // ScaleAmount as the extra scale.
            if (m_anchorPoints == null || m_anchorPoints.Count <= 1)
            {
                isApplySimple = true;
                if (m_anchorPoints != null && m_anchorPoints.Count == 1)
                {
                    expScale = m_anchorPoints[0].ScaleAmount;
                }
            }
            if (isApplySimple)
            {
                Point2d scaleFactor = proc.GetScaleFactor(isUpper, targetSize, center, Mode, expScale);
                // Z is scaled by 1.0 so the curve stays in its plane.
                var scaleTransform = Transform.Scale(scalePlane, scaleFactor.X, scaleFactor.Y, 1.0);
                var nurbs = sampleSizeCurve.ToNurbsCurve();
                if (nurbs is null)
                {
                    Logger.Error("Failed to convert to NURBS during grading.");
                    // On conversion failure the unscaled sample curve is returned, so the caller
                    // still gets a curve.
                    return sampleSizeCurve;
                }
                nurbs.Transform(scaleTransform);
                if (centerFound)
                {
                    // Translation runs after scaling so the centre itself lands on its graded
                    // position.
                    nurbs.Translate(delta);
                }
                return nurbs;
            }
            else
            {
                // Every anchor is paired with this rule's single centre name, so the multi-centre
                // grader is reused with one centre.
                SortedList<GradeAnchorPoint, string> newList = new SortedList<GradeAnchorPoint, string>();
                for (int i = 0; i < m_anchorPoints.Count; i++)
                {
                    newList.Add(m_anchorPoints[i], Center);
                }
                return MultipleCenterRule.DoGrade(proc, targetSize, isUpper, sampleSizeCurve, newList);
            }
        }

        public override GradeAnchorRule CloneRule(GradeProcessor proc)
        {
            return new SimpleAnchorRule(proc.GetCenter(m_center), AnchorPoints);
        }
    }

}
