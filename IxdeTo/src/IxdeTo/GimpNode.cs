/*
 * Builds a curve that repeats a pattern curve along a base curve, as a node that depends on two
 * others: its parent, which gives the base curve, and the pattern node. EvaluateNode looks up both
 * nodes, takes their cached curves and passes them to CreateGeometry, then adds or replaces the
 * curve object in the document and evaluates the children. CreateFullGeometry cuts the base by the
 * start and end distances, can offset it, and lays scaled copies of the pattern along it. It then
 * joins the copies or blends them, and the stored percentages can cut the result to part of its
 * length. Write and Read store the settings in one fixed order, and the nested property class
 * applies edits to every selected node.
 */
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace IxdeTo
{

    /// <summary>
    /// Keeps two ancestor ids, ParentObjectId for the base and PatternGeometryId for the pattern.
    /// EvaluateNode and ExecuteReplacement refuse to let the two name the same node.
    /// </summary>
    public class GimpNode : DependantNode
    {
        /// <summary>
        /// Passes no document to the base. Create uses the internal overload instead and gives it
        /// the parent's document.
        /// </summary>
        public GimpNode()
          : base(null) { }

        internal GimpNode(Rhino.RhinoDoc doc)
          : base(doc) { }

        /// <summary>
        /// Makes the node in the parent's document and links it as the parent's child, then stores
        /// the pattern id through AncestorRef. Nothing here checks that the pattern differs from
        /// the parent.
        /// </summary>
        public static GimpNode Create(PatternNode parent, System.Guid patternId)
        {
            GimpNode node = new GimpNode(parent.GetDoc());
            parent.AddChild(node);
            node.PatternGeometryId = patternId;
            return node;
        }

        /// <summary>
        /// Starts as Guid.Empty. All reads and writes go through AncestorRef, and its Set call also
        /// receives this node.
        /// </summary>
        private AncestorRef m_patternGeometry = new AncestorRef(System.Guid.Empty);
        public System.Guid PatternGeometryId
        {
            get => m_patternGeometry.Get();
            set => m_patternGeometry.Set(value, this);
        }

        /// <summary>
        /// Defaults to 1. It divides the pattern chord length in CreateFullGeometry, which turns
        /// that length into arc length along the base.
        /// </summary>
        private double m_scaleX = 1.0;
        public double ScaleX
        {
            get => m_scaleX;
            set
            {
                // Values that are zero or negative are ignored, so setting -2 keeps the old value.
                // Read goes through this setter, so such stored values are dropped too.
                if (value > 0)
                    m_scaleX = value;
            }
        }

        /// <summary>
        /// Multiplies the height of each pattern control point above its chord, so 2.0 doubles the
        /// amplitude.
        /// </summary>
        private double m_scaleY = 1.0;
        public double ScaleY
        {
            get => m_scaleY;
            set
            {
                if (value > 0)
                    m_scaleY = value;
            }
        }

        /// <summary>
        /// Zero skips offsetting. Any other value offsets the cut base before the pattern is laid
        /// along it.
        /// </summary>
        public double Offset { get; set; }

        /// <summary>
        /// Length cut from the start of the base before tiling. CreateFullGeometry treats a
        /// negative value, or one at or beyond the curve length, as 0.
        /// </summary>
        public double DistanceFromStart { get; set; }
        
        public double DistanceFromEnd { get; set; }

        /// <summary>
        /// Picks which side of the base the offset vectors point to, and that side takes the
        /// positive pattern heights and the Offset.
        /// </summary>
        public bool Flip { get; set; }

        /// <summary>
        /// The flip state has priority, so this value is stored as the last applied state
        /// and compared with the desired one: changing it toggles the flip state.
        /// </summary>
        private bool m_reverse;
        public bool Reverse
        {
            get => m_reverse;
            set {
                // Worked case: with Flip false, setting Reverse from false to true makes Flip
                // true, and setting true again leaves it unchanged.
                if (m_reverse != value)
                    Flip = !Flip;
                m_reverse = value;
            }
        }

        /// <summary>
        /// When true, CreateFullGeometry first tries CreateBlendedCurves, and falls back to the
        /// plain join if that returns null.
        /// </summary>
        public bool BlendPatterns{ get; set; }

        /// <summary>
        /// A fraction of the full gimp length, from 0 to 1, where -1 means unset. Read and
        /// SetPartialization write it.
        /// </summary>
        private double m_percentagePartialStart = -1;
        private double PercentPartialStart
        {
            get => m_percentagePartialStart;
            set => m_percentagePartialStart = value;
        }

        private double m_percentagePartialEnd = -1;
        private double PercentPartialEnd
        {
            get => m_percentagePartialEnd;
            set => m_percentagePartialEnd = value;
        }

        /// <summary>
        /// The field order here must match Read. Every field is written whatever the version, while
        /// Read only reads the later fields for newer versions.
        /// </summary>
        protected override internal void Write(IOutputArchive archive, uint version)
        {
            base.Write(archive, version);

            archive.WriteDouble(ScaleX);
            archive.WriteDouble(ScaleY);
            archive.WriteDouble(DistanceFromStart);
            archive.WriteDouble(DistanceFromEnd);
            archive.WriteBool(Flip);
            archive.WriteBool(BlendPatterns);
            archive.WriteGuid(m_patternGeometry.Get());
            archive.WriteDouble(m_percentagePartialStart);
            archive.WriteDouble(m_percentagePartialEnd);
            archive.WriteDouble(Offset);
            archive.WriteBool(Reverse);
        }

        /// <summary>
        /// Scale values pass through their setters, so values that are not positive are dropped.
        /// The partial, Offset and Reverse fields are read only when the archive version is new
        /// enough, and otherwise keep their current values.
        /// </summary>
        protected override internal void Read(IInputArchive archive, uint version)
        {
            base.Read(archive, version);

            ScaleX = archive.ReadDouble();
            ScaleY = archive.ReadDouble();
            DistanceFromStart = archive.ReadDouble();
            DistanceFromEnd = archive.ReadDouble();
            // Flip is read before m_reverse, and m_reverse is set on the field in the last step,
            // so loading does not toggle the Flip just read.
            Flip = archive.ReadBool();
            BlendPatterns = archive.ReadBool();
            m_patternGeometry.Set(archive.ReadGuid(), this);
            if (version >= 2u)
            {
                m_percentagePartialStart = archive.ReadDouble();
                // An out-of-range fraction becomes -1, the unset marker.
                if (m_percentagePartialStart > 1.0 || m_percentagePartialStart < 0.0)
                {
                    m_percentagePartialStart = -1.0;
                }

                m_percentagePartialEnd = archive.ReadDouble();
                if (m_percentagePartialEnd > 1.0 || m_percentagePartialEnd < 0.0)
                {
                    m_percentagePartialEnd = -1.0;
                }

                // Ends closer than 0.01 clear both fractions. For example, 0.5 and 0.505 give -1
                // and -1, so the full curve is used.
                if (RhinoMath.EpsilonEquals(m_percentagePartialEnd, m_percentagePartialStart, 0.01))
                {
                    m_percentagePartialEnd = -1;
                    m_percentagePartialStart = -1;
                }
            }

            if (version >= Persistency.Version2018R2)
                Offset = archive.ReadDouble();
            // Sets the field rather than the Reverse property, which would flip Flip whenever the
            // value changed.
            if (version >= Persistency.Version2026R1)
                m_reverse = archive.ReadBool();
        }

        /// <summary>
        /// Returns false when the parent object, either node or the new curve is missing, or when
        /// the pattern is the base. The size argument goes to both cached-curve calls.
        /// </summary>
        public override bool EvaluateNode(string size = "")
        {

            Rhino.RhinoDoc doc = GetDoc();
            var parentObject = Utility.FindObject(doc, ParentObjectId);
            if (null == parentObject)
                return false;
            PatternNode parentNode = NodeRegistry.AcquireNode(doc, parentObject, false);
            if (null == parentNode)
            {
                Logger.Error("Cannot retrieve base line");
                return false;
            }
            Curve baseCurve = parentNode.GetPureCachedCurve(size, false);

            var patternObj = Utility.FindObject(doc, PatternGeometryId);
            if (null == patternObj)
                return false;
            PatternNode patternNode = NodeRegistry.AcquireNode(doc, patternObj, false);
            if (null == patternNode)
            {
                Logger.Error("Pattern curve is not set");
                return false;
            }

            // A node cannot use its own base curve as its pattern.
            if (patternNode.RhinoId == parentNode.RhinoId)
            {
                Logger.Error("Pattern cannot be the base curve");
                return false;
            }

            Curve newCurve = null;
            newCurve = CreateGeometry(baseCurve, patternNode.GetPureCachedCurve(size, false));

            if (null == newCurve)
            {
                Logger.Error("Couldn't create gimp line");
                return false;
            }
            // If the node's object still exists in the document, its curve is replaced. If not, a
            // new object is added with the node colour and name, and the parent and pattern nodes
            // are re-keyed from the old id to the new one.
            var thisObj = Utility.FindObject(doc, RhinoId);
            if (RhinoId != Guid.Empty && thisObj != null)
            {   // Replace curve on this object
                ReplaceCurve(doc, RhinoId, newCurve, size);
            }
            else
            {   // Add curve and replace parent id with this
                Guid oldRhinoId = RhinoId;
                var att = doc.CreateDefaultAttributes();
                att.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
                att.ObjectColor = GetDefaultNodeColor();
                att.Name = GenerateName();

                RhinoId = AddCurve(doc, newCurve, att, size);
                // Must run after AddCurve, because RhinoId now holds the new id and the old one is
                // needed for the lookup.
                parentNode.ReplaceChild(this, oldRhinoId);
                patternNode.ReplaceDependent(this, oldRhinoId);
            }

            // Children are evaluated after this node's curve has been updated, so they read the
            // new geometry.
            EvaluateChildren(doc, size);

            return true;
        }

        /// <summary>
        /// With Reverse set, a reversed duplicate is used, so the caller's curve is left unchanged.
        /// The partial fractions apply after the full geometry is built.
        /// </summary>
        public Curve CreateGeometry(Curve targetCurve, Curve patternCurve, double fromStart = RhinoMath.UnsetValue, double fromEnd = RhinoMath.UnsetValue)
        {
            Curve curveToUse = targetCurve;
            if (Reverse)
            {
                curveToUse = targetCurve.DuplicateCurve();
                curveToUse.Reverse();
            }
            Curve points = CreateFullGeometry(curveToUse, patternCurve, fromStart, fromEnd);
            // Partialization runs when either fraction is above 0. Start 0 with end -1 keeps the
            // full curve, while start 0 with end 0.6 does not.
            if (m_percentagePartialStart > 0 || m_percentagePartialEnd > 0)
                return CreatePartializedGeometry(points, m_percentagePartialStart, m_percentagePartialEnd);

            // The full result takes the base curve's domain, so parameters on it use the same
            // range as the base.
            points.Domain = targetCurve.Domain;
            return points;
        }


        /// <summary>
        /// Steps: orient the pattern and rotate it, cut the base by the distances, optionally
        /// offset it, then place one copy per whole pattern length and join or blend the copies.
        /// </summary>
        private Curve CreateFullGeometry(Curve targetCurve, Curve patternCurve, double fromStart = RhinoMath.UnsetValue, double fromEnd = RhinoMath.UnsetValue)
        {
            Curve specificGimpPattern = patternCurve.DuplicateCurve();
            Point3dList targetPts = new Point3dList();
            CurveList gimpSet = new CurveList();

            // Makes the pattern run toward +X, so its control point X values grow from start to
            // end.
            if (specificGimpPattern.PointAtStart.X > specificGimpPattern.PointAtEnd.X)
                specificGimpPattern.Reverse();

            Point3d startPatternPoint = specificGimpPattern.PointAtStart;
            Point3d endPatternPoint = specificGimpPattern.PointAtEnd;
            // A pattern whose ends meet has no chord to lay along the base, so the base is
            // returned as it is.
            if (startPatternPoint == endPatternPoint)
            {
                Rhino.RhinoApp.WriteLine(I18n.Tr("Pattern cannot be a closed line. Use decorations instead"));
                return targetCurve;
            }
            Line patternBaseLine = new Line(startPatternPoint, endPatternPoint);

            // Rotating by -angle about the start lays the chord on +X. For example, start (0,0)
            // and end (1,1) give π/4, and the end moves to (√2,0), while start.Y stays the
            // reference height.
            double angle = System.Math.Atan2(endPatternPoint.Y - startPatternPoint.Y, endPatternPoint.X - startPatternPoint.X);
            if (!specificGimpPattern.Rotate(-angle, Vector3d.ZAxis, startPatternPoint))
                return targetCurve;

            NurbsCurvePointList gimpPoints = specificGimpPattern.ToNurbsCurve().Points;
            if (fromStart == RhinoMath.UnsetValue)
                fromStart = DistanceFromStart;
            if (fromEnd == RhinoMath.UnsetValue)
                fromEnd = DistanceFromEnd;


            //--------------------------------
            double curveLength = targetCurve.GetLength();
            // Out-of-range distances fall back to 0.
            if (fromStart < 0 || fromStart >= curveLength)
                fromStart = 0;
            if (fromEnd < 0 || fromEnd >= curveLength)
                fromEnd = 0;
            // Overlapping cuts are swapped into the gap between the two cut points. For example,
            // with length 10, start 7 and end 5, the result is start 5 and end 3, which keeps
            // 5..7.
            if (fromStart > curveLength - fromEnd)
            {
                double tmp = curveLength - fromStart;
                fromStart = curveLength - fromEnd;
                fromEnd = tmp;
            }
            // When the cut points coincide, the result is a degree-1 curve at that single point.
            if (fromStart == curveLength - fromEnd)
            {
                targetPts.Add(targetCurve.PointAtLength(fromStart)); // seems there's something wrong on Rhino c++ code, thus we need to add twice
                targetPts.Add(targetCurve.PointAtLength(fromStart));
                return Curve.CreateInterpolatedCurve(targetPts, 1);
            }
            // Turns the arc-length cut points into curve parameters. If they are equal, the uncut
            // base is returned.
            double lengthParameterStart = GeometryUtility.GetLengthParameter(targetCurve, fromStart, false);
            double lengthParameterEnd = GeometryUtility.GetLengthParameter(targetCurve, curveLength - fromEnd, true);
            if (lengthParameterStart == lengthParameterEnd)
                return targetCurve;

            Curve targetLine = targetCurve.Trim(lengthParameterStart, lengthParameterEnd);
            //--------------------------------

            Vector3d vec = MathHelper.GetOffsetVector(targetLine, targetLine.Domain.Mid, Flip);
            Point3d gimpMidPoint = targetLine.PointAt(targetLine.Domain.Mid) + vec;

            //--- OFFSET HANDLING ----
            if (Offset != 0)
            {
                // Only the first offset curve is used. If the offset fails, the line without an
                // offset is kept.
                Curve[] offsets = targetLine.Offset(gimpMidPoint, Vector3d.ZAxis, Offset, 0.01, CurveOffsetCornerStyle.Sharp);
                if (null == offsets || offsets.Length == 0)
                    Rhino.RhinoApp.WriteLine(I18n.Tr("Couldn't offset gimp baseline"));
                else
                {
                    if (offsets.Length > 1)
                        Logger.Warning("More than 1 curve generated from gimp baseline offset");
                    targetLine = offsets[0];
                }
            }
            //-----------------------

            curveLength = targetLine.GetLength();

            // Copies = length / (chord × ScaleX). For example, 50 / (4 × 2.5) = 5. The loop runs
            // over whole copies only, so 5.8 gives 5, and a value below 1 returns the plain line.
            double patternSegments = curveLength / (patternBaseLine.Length * ScaleX);
            if (patternSegments < 1.0)
                return targetLine;

            // by is the arc length travelled so far and is never reset, so each copy starts where
            // the one before ended. The first point of each copy adds 0 because lastX starts at
            // that point.
            double by = 0;
            for (int i = 1; i <= patternSegments; i++)
            {
                NurbsCurve segment = new NurbsCurve(specificGimpPattern.ToNurbsCurve());
                int j = 0;
                double lastX = gimpPoints[0].Location.X;
                foreach (ControlPoint pt in gimpPoints)
                {
                    by += (pt.Location.X - lastX) * ScaleX;
                    lastX = pt.Location.X;
                    // Past the end of the line, the parameter is clamped to the domain maximum.
                    double lengthAt = GeometryUtility.GetLengthParameter(targetLine, by, false);
                    if (by > curveLength)
                        lengthAt = targetLine.Domain.Max;
                    Point3d p = targetLine.PointAt(lengthAt);
                    Vector3d v = MathHelper.GetOffsetVector(targetLine, lengthAt, Flip);
                    // Each point lies on the line, moved along the offset vector by its pattern
                    // height times ScaleY, and keeps the pattern's weight.
                    ControlPoint cp = new ControlPoint
                    {
                        Weight = pt.Weight,
                        Location = p + v * (pt.Location.Y - startPatternPoint.Y) * ScaleY
                    };
                    // The copy keeps the pattern's degree and knots, and only the control points
                    // change.
                    segment.Points[j] = cp;
                    j++;
                }
                gimpSet.Add(segment);
            }
            Curve result = null;
            // Trim points at 10% and 90% of the pattern's domain leave room for the transitions
            // between copies.
            if (BlendPatterns)
                result = CreateBlendedCurves(gimpSet, specificGimpPattern.Domain.ParameterAt(0.1), specificGimpPattern.Domain.ParameterAt(0.9));
            if (null == result)
            {
                // Joins with tolerance 0.01. If several pieces come out, only the first is
                // returned.
                Curve[] resultArray = GeometryUtility.JoinCurves(new List<Curve>(gimpSet), 0.01, false);
                if (resultArray == null || resultArray.Length < 1)
                {
                    Logger.Error("Failed to join patterns of gimp line");
                    return targetCurve;
                }

                if (resultArray.Length > 1)
                    Logger.Error("Some gimp parts will be lost");
                result = resultArray[0];
            }

            return result;
        }

        /// <summary>
        /// Usage of rhino SimplifyCurveComponents makes it really slow
        /// </summary>
        private static Curve CreateBlendedCurves(CurveList gimpSet, double lowParam, double highParam)
        {
            List<Point3d> inBetweenPoints = new List<Point3d>();
            
            for (int i = 0; i < gimpSet.Count; i++)
            {
                // Records the end of each copy before trimming. This point lies on the seam with
                // the next copy, and the bridge passes through it.
                inBetweenPoints.Add(gimpSet[i].PointAtEnd);
                if (i == 0)
                {
                    // The first copy keeps its start. With only one copy, this is the only trim,
                    // and it removes the copy's last part.
                    gimpSet[i] = gimpSet[i].Trim(gimpSet[i].Domain.T0, highParam);
                }
                else if (i == gimpSet.Count - 1)
                {
                    gimpSet[i] = gimpSet[i].Trim(lowParam, gimpSet[i].Domain.T1);
                }
                else
                {
                    gimpSet[i] = gimpSet[i].Trim(lowParam, highParam);
                }
            }

            List<Curve> toJoin = new List<Curve>();
            for (int i = 0; i < gimpSet.Count - 1; i++){
                
                // Runs through the trimmed end, the seam point and the trimmed start of the next
                // copy.
                var transition = Curve.CreateInterpolatedCurve(
                    new Point3d[] { gimpSet[i].PointAtEnd, inBetweenPoints[i], gimpSet[i + 1].PointAtStart },
                    3,
                    CurveKnotStyle.Chord,
                    gimpSet[i].TangentAtEnd, 
                    gimpSet[i + 1].TangentAtStart
                );
               toJoin.Add(gimpSet[i]);
               toJoin.Add(transition);
            }
            
            // The last copy has no bridge after it.
            toJoin.Add(gimpSet[gimpSet.Count - 1]);

            var result = Curve.JoinCurves(toJoin);
            if (result == null || result.Length > 1)
            {
                Logger.Error("Cannot join blended curves");
                return null;
            }

            return result[0];

        }

        protected override Color ExtractNodeColor()
        {
            return NodeSettings.GimpColor;
        }

        /// <summary>
        /// A progressive id is given only on first use, and the name takes the form "gimp line
        /// (n)".
        /// </summary>
        protected override internal string GenerateName()
        {
            if (ProgressiveId == -1)
                SetProgressiveId();

            return I18n.Tr("gimp line") + " (" + ProgressiveId + ")";
        }

        /// <summary>
        /// Adds the pattern node as a further ancestor when the registry knows it.
        /// </summary>
        protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
        {
            var nodeAncestor = NodeRegistry.Get(DocId, PatternGeometryId);
            if (nodeAncestor != null)
                ancestors.Add(nodeAncestor);
        }

        /// <summary>
        /// Each id is remapped when it is a key. An id that is already among the map's values
        /// counts as valid, and any other id makes the result false.
        /// </summary>
        protected override internal bool UpdateAncestors(Dictionary<System.Guid, System.Guid> idMap)
        {
            bool valid = true;
            if (idMap.ContainsKey(ParentObjectId))
                ParentObjectId = idMap[ParentObjectId];
            else if (!idMap.ContainsValue(ParentObjectId))
                valid = false;
            if (idMap.ContainsKey(PatternGeometryId))
                PatternGeometryId = idMap[PatternGeometryId];
            else if (!idMap.ContainsValue(PatternGeometryId))
                valid = false;
            return valid;
        }

        /// <summary>
        /// When the pattern is replaced, only its id changes. When the base is replaced, the node
        /// moves to the new parent and the distances are remapped onto the new curve. It returns
        /// false without changes if the new ancestor is the other id or a cached curve is missing.
        /// </summary>
        protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
        {
            if (oldAncestor.RhinoId == PatternGeometryId)
            {
                if (newAncestor.RhinoId == ParentObjectId) // Pattern cannot be gimp baseline
                {
                    Logger.Error("Pattern cannot be the baseline");
                    return false;
                }
                PatternGeometryId = newAncestor.RhinoId;
            }
            else
            {
                if (newAncestor.RhinoId == PatternGeometryId)
                {
                    Logger.Error("Baseline cannot be the Pattern");
                    return false;
                }

                Curve oldPattern = oldAncestor.GetCachedCurve();
                if (null == oldPattern) { return false; }
                Curve newPattern = newAncestor.GetCachedCurve();
                if (null == newPattern) { return false; }

                oldAncestor.RemoveDependent(this);
                newAncestor.AddChild(this);

                bool rebuiltIsJoinType = type == ReplacementType.Join;
                DistanceFromStart = MathHelper.ReparametrizeDistance(DistanceFromStart, oldPattern, newPattern, rebuiltIsJoinType, true);
                DistanceFromEnd = MathHelper.ReparametrizeDistance(DistanceFromEnd, oldPattern, newPattern, rebuiltIsJoinType, false);
                double newPatternLen = newPattern.GetLength();
                // For example, with a new length of 10, start 6 and end 7, 10 - 13 < 0, so start
                // becomes 3 and end becomes 4, and Flip toggles.
                if (newPatternLen - DistanceFromStart - DistanceFromEnd < 0)
                {
                    double tmp = DistanceFromStart;
                    DistanceFromStart = newPatternLen - DistanceFromEnd;
                    DistanceFromEnd = newPatternLen - tmp;
                    Flip = !Flip; // When pattern is shorter than gimp spec, not using DistanceFrom makes the gimp get collapsed at pattern start.
                    // Thus we need to Flip The gimp if we swap DistanceFrom values, so the gimp will always get collapsed at pattern end.
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the uncut gimp without Reverse or partialization, from the parent and the pattern
        /// object's geometry. Returns null when either is missing.
        /// </summary>
        public override Curve GetFullCurve()
        {
            Curve fullCurve = null;
            Curve parentCurve = GetParentGeometry("");
            var patternObj = Utility.FindObject(GetDoc(), PatternGeometryId);
            if (null != parentCurve && null != patternObj)
            {
                Curve patternCurve = patternObj.Geometry as Curve;
                fullCurve = CreateFullGeometry(parentCurve, patternCurve);
            }

            return fullCurve;
        }

        public override bool SetPartialization(double startParam, double endParam)
        {
            // Writes both fraction fields directly through the out arguments.
            return FromParamToPercentage(startParam, endParam, out m_percentagePartialStart, out m_percentagePartialEnd);
        }
       
        /// <summary>
        /// When both fractions are set, they are turned into parameters on GetFullCurve's curve by
        /// normalized length. Otherwise the base class answers.
        /// </summary>
        public override bool GetPartializationParams(out double startParam, out double endParam)
        {
            if (m_percentagePartialEnd >= 0 && m_percentagePartialStart >= 0)
            {
                Curve curve = GetFullCurve();
                if (null == curve)
                {
                    startParam = RhinoMath.UnsetValue;
                    endParam = RhinoMath.UnsetValue;
                    return false;
                }
                curve.NormalizedLengthParameter(m_percentagePartialStart, out startParam);
                curve.NormalizedLengthParameter(m_percentagePartialEnd, out endParam);
                return true;
            }
            else
                return base.GetPartializationParams(out startParam, out endParam);
        }

        protected override DependantNode CloneNode()
        {
            // The clone is linked under the parent the registry finds for ParentObjectId, with the
            // same pattern id.
            GimpNode cloned = Create(NodeRegistry.Get(DocId, ParentObjectId), PatternGeometryId);
            cloned.DistanceFromEnd = DistanceFromEnd;
            cloned.DistanceFromStart = DistanceFromStart;
            cloned.Flip = Flip;
            // Reverse is copied through the field, so the already copied Flip is not toggled and
            // the clone keeps the source's Flip state.
            cloned.m_reverse = m_reverse;
            cloned.ScaleX = ScaleX;
            cloned.ScaleY = ScaleY;
            cloned.BlendPatterns = BlendPatterns;
            cloned.PercentPartialEnd = PercentPartialEnd;
            cloned.PercentPartialStart = PercentPartialStart;
            cloned.Offset = Offset;
            return cloned;
        }

        /// <summary>
        /// Prefers curves already in the preview map, so chains of nodes preview pending changes.
        /// It stores this node's preview under RhinoId and returns false when a needed node is
        /// missing.
        /// </summary>
        protected override internal bool FillWithPreview(ref Dictionary<Guid, Curve> previewDict)
        {
            Curve parentCurve;
            if (previewDict.ContainsKey(ParentObjectId))
                parentCurve = previewDict[ParentObjectId];
            else
            {
                var parent = NodeRegistry.Get(DocId, ParentObjectId);
                if (parent == null)
                    return false;
                parentCurve = parent.GetCachedCurve();
            }

            Curve patternCurve;
            if (previewDict.ContainsKey(PatternGeometryId))
                patternCurve = previewDict[PatternGeometryId];
            else
            {
                var patternNode = NodeRegistry.Get(DocId, PatternGeometryId);
                if (patternNode == null)
                    return false;
                patternCurve = patternNode.GetCachedCurve();
            }

            previewDict[RhinoId] = CreateGeometry(parentCurve, patternCurve);

            return true;
        }

        public override NodeSemantic GetNodeSemantic()
        {
            return NodeSemantic.Gimp;
        }

        public override NodePropertyCollection GetNodeProperties()
        {
            return new GimpNodeProperties();
        }

        /// <summary>
        /// Getters show the first selected node. Setters take a snapshot, then write the value to
        /// every node.
        /// </summary>
        private class GimpNodeProperties : NodePropertyCollection
        {
            internal GimpNodeProperties() : base()
            {
                CanFlip = true;
                string category = I18n.Tr("Gimp");
                TranslateProperty("ScaleX", I18n.Tr("ScaleX"), category);
                TranslateProperty("ScaleY", I18n.Tr("ScaleY"), category);
                TranslateProperty("Offset", I18n.Tr("Offset"), category);
                TranslateProperty("Blend", I18n.Tr("Blend"), category);
            }

            private GimpNode GetGimpNode()
            {
                return Nodes[0] as GimpNode;
            }

            [System.ComponentModel.Category("Gimp")]
            [System.ComponentModel.DisplayName("ScaleX")]
            public double ScaleX
            {
                get => GetGimpNode().ScaleX;
                set
                {
                    StoreSnapshots();
                    foreach (var node in Nodes)
                        (node as GimpNode).ScaleX = value;
                }
            }

            [System.ComponentModel.Category("Gimp")]
            [System.ComponentModel.DisplayName("ScaleY")]
            public double ScaleY
            {
                get => GetGimpNode().ScaleY;
                set
                {
                    StoreSnapshots();
                    foreach (var node in Nodes)
                        (node as GimpNode).ScaleY = value;
                }
            }

            [System.ComponentModel.Category("Gimp")]
            [System.ComponentModel.DisplayName("ScaleY")]
            public double Offset
            {
                get => GetGimpNode().Offset;
                set
                {
                    StoreSnapshots();
                    foreach (var node in Nodes)
                        (node as GimpNode).Offset = value;
                }
            }

            [System.ComponentModel.Category("Gimp")]
            [System.ComponentModel.DisplayName("Blend")]
            public bool Blend
            {
                get => GetGimpNode().BlendPatterns;
                set
                {
                    StoreSnapshots();
                    foreach (var node in Nodes)
                        (node as GimpNode).BlendPatterns = value;
                }
            }

            /// <summary>
            /// Each node's Flip is toggled on its own, so nodes that differed still differ.
            /// </summary>
            public override void Flip()
            {
                StoreSnapshots();
                foreach (var node in Nodes)
                {
                    GimpNode gimp = node as GimpNode;
                    gimp.Flip = !gimp.Flip;
                }
            }
        }
    }

}
