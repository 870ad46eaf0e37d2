/*
 * Grades a curve tied to several centers, each anchor point (a normalized curve parameter) paired
 * with a center name and kept in a SortedList. The part before the first anchor moves rigidly with
 * the first center and the part after the last anchor with the last. Between neighbouring anchors,
 * points about one unit apart are blended from one center's scale-and-translate to the next, then
 * interpolated into a curve. For closed curves, the two end parts become one blended bridge, and
 * the seam is moved back to where the original start point landed. The pieces are joined and
 * matched to the input's direction; on failures the input is returned unchanged or null.
 */
using IxdeTo.Utils;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxdeTo.Grade
{
    public class MultipleCenterRule : GradeAnchorRule
    {
        #region Properties

        /// <summary>
        /// The first anchor have to follow the center at index 0
        /// </summary>
        public override string Center => m_anchorWithCenter.Count == 0 ? "" : m_anchorWithCenter.Values[0];

        /// <summary>
        /// Returns a new list on each call, so edits to it do not change the rule.
        /// </summary>
        public override List<GradeAnchorPoint> AnchorPoints => new List<GradeAnchorPoint>(m_anchorWithCenter.Keys);

        public SortedList<GradeAnchorPoint, string> AnchorCenterPairs => new SortedList<GradeAnchorPoint, string>(m_anchorWithCenter);

        /// <summary>
        /// DoGrade walks this list in index order as the order along the curve; SortedList.Add
        /// throws on a duplicate key.
        /// </summary>
        protected SortedList<GradeAnchorPoint, string> m_anchorWithCenter = new SortedList<GradeAnchorPoint, string>();

        #endregion

        #region Class

        public MultipleCenterRule()
        {

        }

        /// <summary>
        /// The given list is stored itself, not copied, while m_anchorPoints gets fresh anchor
        /// objects; an empty list throws at Values[0].
        /// </summary>
        public MultipleCenterRule(SortedList<GradeAnchorPoint, string> anchorsDict) : base()
        {
            //Rebuild anchors to avoid pointer to the same object.
            m_anchorWithCenter = anchorsDict;
            m_center = anchorsDict.Values[0];
            m_anchorPoints = new List<GradeAnchorPoint>();
            for (int i = 0; i < m_anchorWithCenter.Count; i++)
            {
                GradeAnchorPoint anchor = m_anchorWithCenter.Keys[i];
                m_anchorPoints.Add(new GradeAnchorPoint
                {
                    NormalParam = anchor.NormalParam,
                    ScaleAmount = anchor.ScaleAmount,
                    Mode = anchor.Mode
                });
            }
        }

        /// <summary>
        /// Distinct center names in anchor order.
        /// </summary>
        public override List<string> GetUsedCenter()
        {
            List<string> output = new List<string>();
            foreach (string name in m_anchorWithCenter.Values)
                if (!output.Contains(name))
                    output.Add(name);
            return output;
        }

        #endregion

        #region Compute

        protected internal override Curve Grade(GradeProcessor proc, string targetSize, bool isUpper, Curve sampleSizeCurve)
        {
            return DoGrade(proc, targetSize, isUpper, sampleSizeCurve, m_anchorWithCenter);
        }

        /// <summary>
        /// When given, overrideScalePlane and overrideTranslation replace every center's own plane
        /// and translation.
        /// </summary>
        internal static Curve DoGrade(GradeProcessor proc,
                              string targetSize,
                              bool isUpper,
                              Curve sampleSizeCurve,
                              SortedList<GradeAnchorPoint, string> anchorsWithCenters,
                              Plane? overrideScalePlane = null,
                              Vector3d? overrideTranslation = null)
        {
            if (anchorsWithCenters.Count == 0)
            {
                Logger.Warning("The provided curve seems not to be influenced by any grading center");
                return sampleSizeCurve;
            }

            Interval intrvl = sampleSizeCurve.Domain;

            /* First Curve */
            GradeAnchorPoint fstParam = anchorsWithCenters.Keys[0];
            GradeCenter fstCntr = proc.GetCenter(anchorsWithCenters.Values[0]);
            // A center name the processor cannot resolve makes the whole result null.
            if (fstCntr == null) return null;
            // Example: domain [0,10] and NormalParam 0.3 give the piece over [0,3].
            Curve fstCurve = sampleSizeCurve.Trim(intrvl.Min, intrvl.ParameterAt(fstParam.NormalParam));

            Plane fstScale = overrideScalePlane ?? fstCntr.GetScalePlane();
            // Translation is how far the center moves for this size: its graded position minus the
            // scale plane origin.
            Vector3d fstTransl = overrideTranslation ?? fstCntr.GetGradedPosition(proc, targetSize, isUpper) - fstScale.Origin;
            Point2d fstScaleAmnt = proc.GetScaleFactor(isUpper, targetSize, fstCntr, fstParam.Mode, fstParam.ScaleAmount);
            Transform fstTrafo = Transform.Scale(fstScale, fstScaleAmnt.X, fstScaleAmnt.Y, 1);

            /* Last Curve */
            GradeAnchorPoint lastParam = anchorsWithCenters.Keys[anchorsWithCenters.Count - 1];
            GradeCenter lastCenter = proc.GetCenter(anchorsWithCenters.Values[anchorsWithCenters.Count - 1]);
            if (lastCenter == null) return null;
            // Piece from the last anchor to the end of the domain.
            Curve lastSection = sampleSizeCurve.Trim(intrvl.ParameterAt(lastParam.NormalParam), intrvl.Max);

            Plane lastScale = overrideScalePlane ?? lastCenter.GetScalePlane();
            Vector3d lastTransl = overrideTranslation ?? lastCenter.GetGradedPosition(proc, targetSize, isUpper) - lastScale.Origin;
            Point2d lastScaleAmnt = proc.GetScaleFactor(isUpper, targetSize, lastCenter, lastParam.Mode, lastParam.ScaleAmount);
            Transform lastTrafo = Transform.Scale(lastScale, lastScaleAmnt.X, lastScaleAmnt.Y, 1);

            List<Curve> newCurves = new List<Curve>();

            /* If the curve is closed, create a bridge curve between round trip */
            Point3d sampledInitialPoint = Point3d.Unset;
            if (sampleSizeCurve.IsClosed)
            {
                // For closed curves the bridge replaces both end pieces; sampledInitialPoint is
                // kept to reset the seam later.
                var bridge = CreateClosedCurveBridge(sampleSizeCurve, fstCurve, fstTransl, fstTrafo, lastSection, lastTransl, lastTrafo, out sampledInitialPoint);
                if (bridge != null) 
                    newCurves.Add(bridge);
                else
                    Logger.Error("Failed to generate crv seam segment for multiple center grade rule");
            }
            /* Not closed, but first_curve != null means the sample_size_curve
               start at the beginning of the domain (not in the middle of first section) */
            else if (fstCurve != null)
            {
                // Open curve: the first piece is scaled then moved rigidly with the first center.
                var nurbsFstCurve = fstCurve.ToNurbsCurve();
                if(nurbsFstCurve == null)
                {
                    Logger.Error("First toNurbs failed");
                    return sampleSizeCurve;
                }
                nurbsFstCurve.Transform(fstTrafo);
                nurbsFstCurve.Translate(fstTransl);
                newCurves.Add(nurbsFstCurve);
            }

            /* Create middle sections */
            //Prepare the first point
            List<Point3d> pointOnCrv = new List<Point3d>();
            // Carry the previous anchor's transform so each section blends from it to the next.
            Vector3d prevTrans = fstTransl;
            Transform prevTrfo = fstTrafo;
            double fstNrmlzdParam = fstParam.NormalParam;

            Curve midSection = null;
            // Each pass handles the section between anchors i-1 and i; with a single anchor
            // nothing runs and midSection stays null.
            for (int i = 1; i < anchorsWithCenters.Count; i++)
            {
                GradeAnchorPoint sndParam = anchorsWithCenters.Keys[i];
                GradeCenter sndCntr = proc.GetCenter(anchorsWithCenters.Values[i]);
                if (sndCntr == null) return null;

                //Copie the portion of the crv
                double fstPrm = intrvl.ParameterAt(fstNrmlzdParam),
                       sndPrm = intrvl.ParameterAt(sndParam.NormalParam);
                midSection = sampleSizeCurve.Trim(fstPrm, sndPrm);

                Plane sndScale = overrideScalePlane ?? sndCntr.GetScalePlane();
                Vector3d sndTransl = overrideTranslation ?? sndCntr.GetGradedPosition(proc, targetSize, isUpper) - sndScale.Origin;
                var sndScaleAmnt = proc.GetScaleFactor(isUpper, targetSize, sndCntr, sndParam.Mode, sndParam.ScaleAmount);
                Transform sndTrfo = Transform.Scale(sndScale, sndScaleAmnt.X, sndScaleAmnt.Y, 1);

                //Sample the section
                double[] samples = midSection.DivideByLength(1, true);
                if (samples == null)
                    samples = new double[] { 1 };

                double nt = 0.0;
                for (int j = 0; j < samples.Length; ++j)
                {
                    //Remove last point of the last crv
                    if (i != 1 && j == 0)
                        pointOnCrv.RemoveAt(pointOnCrv.Count - 1);

                    Interval intrvl2 = midSection.Domain;
                    // nt runs 0 at the previous anchor and 1 at this anchor, setting how far the
                    // blend has moved toward sndCntr.
                    nt = intrvl2.NormalizedParameterAt(samples[j]);
                    Point3d ptOnCrv = GetPointFromTwoCenters(midSection.PointAt(samples[j]), nt, prevTrans, sndTransl, prevTrfo, sndTrfo);
                    pointOnCrv.Add(ptOnCrv);
                }
                prevTrans = sndTransl;
                prevTrfo = sndTrfo;
                fstNrmlzdParam = sndParam.NormalParam;
            }
            //Add the last point
            if (midSection != null)
            {
                // After the loop prevTrans is already the last center's translation, so this is
                // the end point under the last center. It replaces the previous point if that one
                // lies within 1 unit.
                Point3d lastPoint = GetPointFromTwoCenters(midSection.PointAtEnd, 1, prevTrans, lastTransl, prevTrfo, lastTrafo);
                if (lastPoint.DistanceTo(pointOnCrv[pointOnCrv.Count - 1]) < 1)
                    pointOnCrv.RemoveAt(pointOnCrv.Count - 1);
                pointOnCrv.Add(lastPoint);
            }

            if (pointOnCrv.Count >= 2)
            {
                Curve middle = MathHelper.CreateInterpolatedCurve(pointOnCrv, 3, CurveKnotStyle.Uniform);
                double first = intrvl.ParameterAt(fstParam.NormalParam),
                       last = intrvl.ParameterAt(anchorsWithCenters.Keys[anchorsWithCenters.Count - 1].NormalParam);
                // The middle curve is given the original parameters of the first and last anchors.
                middle.Domain = new Interval(first, last);
                newCurves.Add(middle);
            }

            //The last crv is split in 2 pieces, so join it with the last point
            if (!sampleSizeCurve.IsClosed && lastSection != null)
            {
                NurbsCurve nurbsLast = lastSection.ToNurbsCurve();
                if(nurbsLast == null)
                {
                    Logger.Error("Last toNurbs failed");
                    return sampleSizeCurve;
                }
                nurbsLast.Transform(lastTrafo);
                nurbsLast.Translate(lastTransl);
                newCurves.Add(nurbsLast);
            }

            //Merge all the crv
            Curve[] joinedCrv = GeometryUtility.JoinCurves(newCurves, 0.01, false);
            if (joinedCrv.Length != 1)
            {
                Logger.Error("More than one curve generated from join in multi-center grading");
                return sampleSizeCurve;
            }
            Curve toDeform = joinedCrv[0];

            //The curve got a new seam point, so update it
            if (sampleSizeCurve.IsClosed && toDeform.ClosestPoint(sampledInitialPoint, out double t))
            {
                // Moves the seam of the closed result to the graded image of the original start
                // point.
                toDeform = GeometryUtility.SafeChangeClosedCurveSeam(toDeform, t);
            }

            //Ensure resulting crv got same direction as input curve
            if (!Curve.DoDirectionsMatch(toDeform, sampleSizeCurve))
                toDeform.Reverse();

            NurbsCurve nurbsCurve = toDeform.ToNurbsCurve();
            return nurbsCurve != null ? nurbsCurve : toDeform;
        }

        /// <summary>
        /// Joins the first and last pieces of a closed curve across its seam and samples them about
        /// every unit. Each sample is blended with nt from 0 (first center) to 1 (last center). The
        /// graded image of the original start point is inserted in sample order and returned
        /// through sampledInitialPoint.
        /// </summary>
        static NurbsCurve CreateClosedCurveBridge(Rhino.Geometry.Curve sampleSizeCurve,
                                                  Curve fstSection, Vector3d fstTrans, Transform fstTrafo,
                                                  Curve lastSection, Vector3d lastTrans, Transform lastTrafo,
                                                  out Point3d sampledInitialPoint)
        {
            sampledInitialPoint = Point3d.Unset;
            Point3d initialPoint = sampleSizeCurve.PointAtStart; //Find it on the grade result instead of just transforming it

            /* Join fst and last */
            List<Curve> crvs = new List<Curve>(2);
            if(fstSection != null)
                crvs.Add(fstSection);
            if(lastSection != null)
                crvs.Add(lastSection);
            Curve[] joinedCrv = GeometryUtility.JoinCurves(crvs, 0.01, false);

            if (joinedCrv.Length >= 1)
            {
                Curve toDeform = joinedCrv[0];
                // Reversed unless the joined curve starts exactly at the end point of the last
                // piece; the exact Point3d comparison decides.
                if (lastSection != null && lastSection.PointAtEnd != toDeform.PointAtStart)
                    toDeform.Reverse();

                double[] samples = toDeform.DivideByLength(1, true);
                if (samples == null) samples = new double[] { 1 };

                List<Point3d> pointsOnCrv = new List<Point3d>(samples.Length + 10);

                double nt = 0.0;
                double foundInitPt = -1;
                // Stays -1 when no closest point is found, so no start point is inserted.
                if (toDeform.ClosestPoint(initialPoint, out foundInitPt))
                    foundInitPt = toDeform.Domain.NormalizedParameterAt(foundInitPt);

                for (int i = 0; i < samples.Length; ++i)
                {
                    Interval intrvl = toDeform.Domain;
                    nt = intrvl.NormalizedParameterAt(samples[i]);
                    Point3d ptOnCrv = GetPointFromTwoCenters(toDeform.PointAt(toDeform.Domain.ParameterAt(nt)), nt, fstTrans, lastTrans, fstTrafo, lastTrafo);

                    //Initial pt is stored for fix "seam"
                    if (foundInitPt >= 0 && foundInitPt < nt)
                    {
                        sampledInitialPoint = GetPointFromTwoCenters(initialPoint, foundInitPt, fstTrans, lastTrans, fstTrafo, lastTrafo);
                        pointsOnCrv.Add(sampledInitialPoint);
                        foundInitPt = -1;
                    }
                    pointsOnCrv.Add(ptOnCrv);
                }

                // If the last sample stops short of the end, the end point is added under the last
                // center's transform.
                if (nt < 1)
                {
                    Point3d firstEndPoint = GetPointFromTwoCenters(toDeform.PointAtEnd, 1, fstTrans, lastTrans, fstTrafo, lastTrafo);
                    pointsOnCrv.Add(firstEndPoint);
                }

                Curve midSectCrv = MathHelper.CreateInterpolatedCurve(pointsOnCrv, 3, CurveKnotStyle.Uniform);

                return midSectCrv?.ToNurbsCurve();
            }
            return null;
        }

        static Point3d GetPointFromTwoCenters(Point3d originPt, double nt,
                                              Vector3d fstTransl, Vector3d sndTransl,
                                              Transform fstTrafo, Transform sndTrafo)
        {
            // The point as moved by each center; MathHelper.Hermite then blends each coordinate at
            // nt, passing 0 as its second and fourth arguments.
            Point3d startPoint = fstTrafo * originPt + fstTransl,
                endPoint = sndTrafo * originPt + sndTransl;

            return new Point3d(MathHelper.Hermite(startPoint.X, 0, endPoint.X, 0, nt),
                               MathHelper.Hermite(startPoint.Y, 0, endPoint.Y, 0, nt),
                               MathHelper.Hermite(startPoint.Z, 0, endPoint.Z, 0, nt));
        }

        public override GradeAnchorRule CloneRule(GradeProcessor proc)
        {
            // A new SortedList is passed so the clone does not share this list; the constructor
            // then copies the anchor points.
            return new MultipleCenterRule(new SortedList<GradeAnchorPoint, string>(m_anchorWithCenter));
        }

        protected override void Read(IInputArchive archive, uint version)
        {
            base.Read(archive, version);

            if (version >= Persistency.Version2018R2)
            {
                m_anchorWithCenter.Clear();
                // Fields come in the order Write uses: scale, parameter, mode (from 2019R2, else
                // AnchorXY), center name. Archives before 2018R2 leave the list untouched.
                int count = archive.ReadInt();
                for (int i = 0; i < count; ++i)
                {
                    double scale = archive.ReadDouble();
                    double nt = archive.ReadDouble();

                    AnchorMode mode = AnchorMode.AnchorXY;
                    if (version >= Persistency.Version2019R2)
                        mode = (AnchorMode)archive.ReadInt();

                    string center = archive.ReadString();

                    m_anchorWithCenter.Add(new GradeAnchorPoint { ScaleAmount = scale, NormalParam = nt, Mode = mode }, center);
                }
            }
        }

        protected override void Write(IOutputArchive archive)
        {
            base.Write(archive);

            // Mode is always written, matching what Read expects from 2019R2 on.
            archive.WriteInt(m_anchorWithCenter.Count);
            for (int i = 0; i < m_anchorWithCenter.Count; ++i)
            {
                archive.WriteDouble(m_anchorWithCenter.Keys[i].ScaleAmount);
                archive.WriteDouble(m_anchorWithCenter.Keys[i].NormalParam);
                archive.WriteInt((int)m_anchorWithCenter.Keys[i].Mode);
                archive.WriteString(m_anchorWithCenter.Values[i]);
            }
        }

        #endregion

        public override void ReplaceCenter(string oldName, string name)
        {
            base.ReplaceCenter(oldName, name);

            // The oldName != name check stops an endless loop, since a pair renamed to the same
            // name would still match.
            while (oldName != name && m_anchorWithCenter.ContainsValue(oldName))
            {
                int index = m_anchorWithCenter.IndexOfValue(oldName);
                var anchor = m_anchorWithCenter.Keys[index];
                m_anchorWithCenter[anchor] = name;
            }
        }
    }
}
