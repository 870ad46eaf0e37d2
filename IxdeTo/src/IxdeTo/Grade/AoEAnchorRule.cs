/*
 * Grades a sample curve against an area-of-effect center whose area is split by separator centers.
 * Grade finds the separator centers whose sub-areas the curve touches and sorts them along the
 * split axis. It then adds scaled anchor points where the curve crosses each separator line, or
 * where it crosses the side of its bounding box facing a center it misses. CheckExtremeAnchor may
 * add anchors at the curve ends. The resulting anchor-to-center list goes to
 * MultipleCenterRule.DoGrade. The AoE center is looked up by name in the processor when it was not
 * supplied, and is then kept for later calls.
 */
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace IxdeTo.Grade
{
    public class AoEAnchorRule : GradeAnchorRule
    {
        /// <summary>
        /// Null after the parameterless constructor until MainCenter is set or Grade resolves it
        /// from m_center.
        /// </summary>
        AoEGradeCenter m_aoeCenter;
        
        internal AoEGradeCenter MainCenter 
        { 
            set
            {
                m_aoeCenter = value;
            }
        }

        public AoEAnchorRule() { }

        public AoEAnchorRule(AoEGradeCenter center) : base(center, null)
        {
            m_aoeCenter = center;
            m_center = center.Name;
        }

        /// <summary>
        /// Returns sampleSizeCurve unchanged when no AoE center can be resolved; otherwise returns
        /// whatever DoGrade builds from the anchors gathered here.
        /// </summary>
        internal protected override Curve Grade(GradeProcessor proc, string targetSize, bool isUpper, Curve sampleSizeCurve)
        {
            if (m_aoeCenter == null)
            {
                // A center that exists under this name but is not an AoEGradeCenter also gives
                // null through the cast.
                m_aoeCenter = proc.GetCenter(m_center, isUpper) as AoEGradeCenter;
                if (m_aoeCenter == null)
                {
                    Logger.Error("Cannot find AoECenter");
                    return sampleSizeCurve;
                }
            }

            List<GradeCenter> separatorCenters = m_aoeCenter.GetSeparatorCenters();

            // Anchors are kept in the order set by GradeAnchorPoint's comparison; Add throws if a
            // new anchor compares equal to one already stored.
            SortedList<GradeAnchorPoint, string> anchorPtToCenterName = new();

            BoundingBox sampleMesureBB = sampleSizeCurve.GetBoundingBox(true);

            HashSet<GradeCenter> interSectedCenters = new();
            // With a single separator, that center is used without any geometric test.
            if (separatorCenters.Count == 1)
            {
                interSectedCenters.Add(separatorCenters[0]);
            }
            else
            {
                // Each sub-area is a bounding box with its centers. An area counts when it
                // contains either end point of the curve, or when one of its edges meets the curve
                // within a tolerance of 0.01.
                var aoeSurfaces = m_aoeCenter.GetSubAreas(sampleSizeCurve);
                if (aoeSurfaces != null)
                {
                    foreach (var kv in aoeSurfaces)
                    {
                        var bb = kv.Key;
                        if (bb.Contains(sampleSizeCurve.PointAtStart) || bb.Contains(sampleSizeCurve.PointAtEnd))
                        {
                            interSectedCenters.UnionWith(kv.Value);
                        }
                        else
                        {
                            var bb2 = kv.Key;
                            foreach (var l in bb2.GetEdges())
                            {
                                // Only box edges lying in the Z = 0 plane are tested, so a box off
                                // that plane can only be matched by the end-point test.
                                if (l.FromZ == 0 && l.ToZ == 0)
                                {
                                    var cis = Intersection.CurveLine(sampleSizeCurve, l, 0.01, 0.01);
                                    if (cis != null)
                                    {
                                        if (cis.Count > 0)
                                        {
                                            interSectedCenters.UnionWith(kv.Value);
                                            // One hit is enough to take the area's centers; the
                                            // HashSet drops repeated centers across areas.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            List<GradeCenter> interectedCenterList = new List<GradeCenter>(interSectedCenters);
            // Centers are ordered by X, or by Y when the AoE center is vertical, so neighbours in
            // the list are neighbours along the split axis. The loop below and CheckExtremeAnchor
            // rely on this order.
            interectedCenterList.Sort((c1, c2) =>
            {
                if(!m_aoeCenter.IsVertical)
                {
                    return c1.Position.X.CompareTo(c2.Position.X);
                }
                else
                {
                    return c1.Position.Y.CompareTo(c2.Position.Y);
                }
            });

            for (int i = 0; i < interectedCenterList.Count; i++)
            {
                var c = interectedCenterList[i];
                var sepline = m_aoeCenter.GetSeparatorLine(c);
                var sepScale = m_aoeCenter.GetSeparatorScaling(c);
                CurveIntersections cis;
                // Each crossing of the center's separator line becomes an anchor carrying that
                // center's separator scale.
                if (FastIntersection.CurveCurve(sepline, sampleSizeCurve, out cis, 0.01))
                {
                    foreach (var ci in cis)
                    {
                        // Converts the curve parameter to 0..1; for a domain of [0, 10] and
                        // ParameterB = 2.5 this gives 0.25.
                        double normalParam = sampleSizeCurve.Domain.NormalizedParameterAt(ci.ParameterB);
                        anchorPtToCenterName.Add(new()
                        {
                            ScaleAmount = sepScale,
                            NormalParam = normalParam,
                            Mode = AnchorMode.AnchorXY
                        }, c.Name);
                    }
                }
                else
                {
                    // The curve misses the separator line, so the side of its bounding box that
                    // faces the center along the split axis is used instead. For a vertical split
                    // with the box wholly above the center, this is the bottom edge at Min.Y. When
                    // the center lies within the box's range on that axis, no side is chosen.
                    LineCurve l = null;
                    if (m_aoeCenter.IsVertical)
                    {
                        if (sampleMesureBB.Min.Y > c.Position.Y)
                        {
                            l = new(sampleMesureBB.Corner(true, true, true), sampleMesureBB.Corner(false, true, true));
                        }
                        else if (sampleMesureBB.Max.Y < c.Position.Y)
                        {
                            l = new(sampleMesureBB.Corner(true, false, true), sampleMesureBB.Corner(false, false, true));
                        }
                    }
                    else
                    {
                        if (sampleMesureBB.Min.X > c.Position.X)
                        {
                            l = new(sampleMesureBB.Corner(true, true, true), sampleMesureBB.Corner(true, false, true));
                        }
                        else if (sampleMesureBB.Max.X < c.Position.X)
                        {
                            l = new(sampleMesureBB.Corner(false, true, true), sampleMesureBB.Corner(false, false, true));
                        }
                    }

                    if(FastIntersection.CurveCurve(l, sampleSizeCurve, out cis, 0.01))
                    {
                        foreach (var ci in cis)
                        {
                            double ori = m_aoeCenter.IsVertical ? ci.PointA.Y : ci.PointA.X;
                            double ori2 = m_aoeCenter.IsVertical ? c.Position.Y : c.Position.X;

                            // With one center there is nothing to interpolate toward, so its own
                            // separator scale is used.
                            if (interectedCenterList.Count == 1)
                            {
                                anchorPtToCenterName.Add(new()
                                {
                                    ScaleAmount = sepScale,
                                    NormalParam = sampleSizeCurve.Domain.NormalizedParameterAt(ci.ParameterB),
                                    Mode = AnchorMode.AnchorXY
                                }, c.Name);
                            }
                            else
                            {
                                // Only the first and last centers in sorted order get anchors
                                // here, with scale interpolated toward their single neighbour;
                                // inner centers without a crossing are skipped.
                                GradeCenter tgc;
                                if (i == 0)
                                {
                                    tgc = interectedCenterList[1];
                                }
                                else if (i == interectedCenterList.Count - 1)
                                {
                                    tgc = interectedCenterList[interectedCenterList.Count - 2];
                                }
                                else
                                {
                                    continue;
                                }

                                double tpos = m_aoeCenter.IsVertical ? tgc.Position.Y : tgc.Position.X;
                                double anc2 = m_aoeCenter.GetSeparatorScaling(tgc);

                                // The anchor's relative position from this center toward the
                                // neighbour sets the blended scale. For ori = 12, ori2 = 10 and
                                // tpos = 20, locat is 0.2. With sepScale = 1 and anc2 = 2,
                                // noriScale is 1.2.
                                double locat = (ori - ori2) / (tpos - ori2);
                                double noriScale = (anc2 - sepScale) * locat + sepScale;
                                anchorPtToCenterName.Add(new()
                                {
                                    ScaleAmount = noriScale,
                                    NormalParam = sampleSizeCurve.Domain.NormalizedParameterAt(ci.ParameterB),
                                    Mode = AnchorMode.AnchorXY
                                }, c.Name);
                            }
                        }
                    }
                }
            }

            // With several centers, the anchors with the smallest and largest normalized parameter
            // are found. If they do not sit exactly at the curve ends, CheckExtremeAnchor may add
            // an anchor at parameter 0 or 1.
            if(interectedCenterList.Count > 1)
            {
                GradeAnchorPoint leftMost = null, rightMost = null;
                foreach (var p in anchorPtToCenterName.Keys)
                {
                    double param = p.NormalParam;
                    if (leftMost == null || param < leftMost.NormalParam)
                    {
                        leftMost = p;
                    }
                    if (rightMost == null || param > rightMost.NormalParam)
                    {
                        rightMost = p;
                    }
                }

                // The comparison is exact, so an anchor at 0.0001 still triggers the end check.
                if(leftMost.NormalParam != 0)
                {
                    string name = anchorPtToCenterName[leftMost];
                    CheckExtremeAnchor(name, interectedCenterList, sampleSizeCurve.PointAtStart, 0, anchorPtToCenterName);
                }

                if(rightMost.NormalParam != 1)
                {
                    string name = anchorPtToCenterName[rightMost];
                    CheckExtremeAnchor(name, interectedCenterList, sampleSizeCurve.PointAtEnd, 1, anchorPtToCenterName);
                }
            }

            // When CenterPositionInfluence is false, the master center's scale plane and the
            // offset from its origin to the master's graded position are passed on; otherwise both
            // stay null.
            Plane? orignPt = null;
            Vector3d? originOffset = null;
            if(!m_aoeCenter.CenterPositionInfluence)
            {
                var mc = proc.GetCenter(m_aoeCenter.MasterCenterName, isUpper);
                orignPt = mc.GetScalePlane();
                originOffset = mc.GetGradedPosition(proc, targetSize, isUpper) - orignPt.Value.Origin;
            }

            return MultipleCenterRule.DoGrade(proc, targetSize, isUpper, sampleSizeCurve, anchorPtToCenterName, orignPt, originOffset);
        }

        /// <summary>
        /// Adds an end anchor only for an inner center, meaning one that is neither first nor last
        /// in the sorted list. It picks the neighbour on the side where the curve end lies. If the
        /// end lies strictly between the two centers, it adds an anchor at nuNT with scale blended
        /// from the neighbour's scale toward this center's, assigned to the neighbour. For
        /// othercenterp = 0, centerp = 10, extp = 4, locat = 0.4; with scales 1 and 2, the scale is
        /// 1.4.
        /// </summary>
        void CheckExtremeAnchor(string name, List<GradeCenter> centers, Point3d extremePt, double nuNT, SortedList<GradeAnchorPoint, string> anchors)
        {
            int centerIndex = -1;
            for(int i = 0; i < centers.Count;i++)
            {
                if (centers[i].Name == name)
                {
                    centerIndex = i;
                    break;
                }
            }

            if(centerIndex == 0 || centerIndex == centers.Count - 1)
            {
                return;
            }

            var center = centers[centerIndex];
            double extp = m_aoeCenter.IsVertical ? extremePt.Y : extremePt.X;
            double centerp = m_aoeCenter.IsVertical ? center.Position.Y : center.Position.X;

            // The neighbour is taken in the direction of the extreme point, which works because
            // the list is sorted along the same axis.
            GradeCenter otherCenter = extp > centerp ? centers[centerIndex + 1] : centers[centerIndex - 1];
            double othercenterp = m_aoeCenter.IsVertical ? otherCenter.Position.Y : otherCenter.Position.X;
            if ((extp > othercenterp && extp < centerp) || (extp < othercenterp && extp > centerp))
            {
                double locat = Math.Abs((extp - othercenterp) / (centerp - othercenterp));
                double oscale = m_aoeCenter.GetSeparatorScaling(otherCenter);
                double nori = (m_aoeCenter.GetSeparatorScaling(center) - oscale) * locat + oscale;
                anchors.Add(new()
                {
                    Mode = AnchorMode.AnchorXY,
                    NormalParam = nuNT,
                    ScaleAmount = nori,
                }, otherCenter.Name); ;
            }
        }

        /// <summary>
        /// Without a resolved center, the clone carries only the name and resolves it on its first
        /// Grade. Otherwise the clone shares the same AoEGradeCenter object.
        /// </summary>
        public override GradeAnchorRule CloneRule(GradeProcessor proc)
        {
            if (m_aoeCenter == null)
            {
                var clone = new AoEAnchorRule();
                clone.m_center = m_center;
                return clone;
            }
            return new AoEAnchorRule(m_aoeCenter);
        }

        /// <summary>
        /// Lists the separator center names followed by the AoE center's own name. Gives an empty
        /// list while m_aoeCenter is unresolved, even when m_center holds a name.
        /// </summary>
        public override List<string> GetUsedCenter()
        {
            List<string> toReturn = new List<string>();
            if(m_aoeCenter != null)
            {
                var separators = m_aoeCenter.GetSeparatorCenters();
                foreach(var s in separators)
                {
                    toReturn.Add(s.Name);
                }
                toReturn.Add(m_aoeCenter.Name);
            }
            return toReturn;
        }
    }
}
