using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace IxdeTo
{
    /// <summary>
    /// Marker node representation
    /// </summary>
    public class MarkerNode : DependantNode
    {
        /// <summary>
        /// Define possible marker shapes
        /// </summary>
        public enum ShapeType
        {
            /// <summary>
            /// Stored as an int in archives and settings, so existing member values must not be
            /// renumbered; Square starts at 1, and a value outside the enum falls to the default
            /// branch of ActualCreateGeometry.
            /// </summary>
            Square = 1,
            Rounded,
            RoundedNoCap,
            Line
        }
        
        /// <summary>
        /// A value of -1 means no percentage has been computed yet; CreateGeometry then derives it
        /// from the stored distance, e.g. distance 5 on a 200 long parent gives 0.025.
        /// </summary>
        private double m_percentageFromStart = -1;
        private double m_percentageFromEnd = -1;
        private double m_distanceFromStart; //Used only for compatibility purpose with versions prior to 2020
        private double m_distanceFromEnd; //Used only for compatibility purpose with versions prior to 2020

        /// <summary>
        /// "True" if the node has been read from a file saved by an old version
        /// </summary>
        public bool IsOldVersion = false;
        
        /// <summary>
        /// Always non-negative because the setter takes the absolute value; the side is carried
        /// only by OffsetFlip.
        /// </summary>
        private double m_offset;

        /// <summary>
        /// Type of shape of the marker
        /// </summary>
        public ShapeType Shape { get; set; } = (ShapeType) NodeSettings.MarkerType;
        /// <summary>
        /// Height of the marker
        /// </summary>
        public double MarkerHeight { get; set; } = 2.0;
        /// <summary>
        /// Size of the cap of the marker
        /// </summary>
        public double CapSize { get; set; } = 2.0;
        /// <summary>
        /// "True" if the marker is flipped on its parent, "False" otherwise
        /// </summary>
        public bool OffsetFlip { get; set; } = true;
        /// <summary>
        /// "True" if the cap of the marker (if present) is flipped on its parent, "False" otherwise
        /// </summary>
        public bool CapFlip { get; set; } = true;
        /// <summary>
        /// List of Rhino guids of the markers of the same multimarker line
        /// </summary>
        public List<Guid> Siblings = new List<Guid>();
        /// <summary>
        /// The index of the group of the parent pattern
        /// </summary>
        public int GroupIndex { get; set; } = -1;

        public MarkerNode() : base()
        {
        }
        internal MarkerNode(RhinoDoc doc) : base(doc)
        {
        }

        /// <summary>
        /// Creates a new marker node as a child of a PatternNode
        /// </summary>
        /// <param name="parent">The PatternNode upon which the marker will be created</param>
        /// <returns>The created marker node</returns>
        public static MarkerNode Create(PatternNode parent)
		{
			MarkerNode result = new MarkerNode(parent.GetDoc());
			parent.AddChild(result);
			return result;
		}

        /// <summary>
        /// Gets/sets the distance of the start of the marker from the start of its parent
        /// </summary>
        public double DistanceFromStart
        {
            get
            {
                // The percentage wins over the stored distance, so the distance follows the
                // parent's length; e.g. 0.1 on a 300 long parent reads back as 30.
                Curve parentCurve = GetParentGeometry(string.Empty, true);
                if (parentCurve != null && m_percentageFromStart > -1)
                {
                    m_distanceFromStart = m_percentageFromStart * parentCurve.GetLength();
                }
                return m_distanceFromStart;
            }
            set
            {
                // The raw distance is kept even without a parent, so the getter can still return
                // it while the percentage stays at -1.
                m_distanceFromStart = value;
                Curve parentCurve = GetParentGeometry(string.Empty, true);
                if (parentCurve != null)
                {
                    // A zero-length parent would give an infinite or NaN percentage here.
                    m_percentageFromStart = m_distanceFromStart / parentCurve.GetLength();
                }
            }
        }
        /// <summary>
        /// Gets/sets the distance of the end of the marker from the end of its parent (the smallest between the two)
        /// </summary>
        public double DistanceFromEnd
        {
            get
            {
                Curve parentCurve = GetParentGeometry(string.Empty, true);
                // The end percentage is measured backwards from the parent's end, so 0.2 on a 100
                // long curve means the marker ends at length 80.
                if (parentCurve != null && m_percentageFromEnd > -1)
                {
                    m_distanceFromEnd = m_percentageFromEnd * parentCurve.GetLength();
                }
                return m_distanceFromEnd;
            }
            set
            {
                m_distanceFromEnd = value;
                Curve parentCurve = GetParentGeometry(string.Empty, true);
                if (parentCurve != null)
                {
                    m_percentageFromEnd = m_distanceFromEnd / parentCurve.GetLength();
                }
            }
        }

        /// <summary>
        /// Gets/sets the offset of the marker respect to its parent
        /// </summary>
        public double BaselineOffset
        {
            get => m_offset;
            // A negative offset entered by the user loses its sign here, so flipping the side has
            // to go through OffsetFlip.
            set => m_offset = Math.Abs(value);
        }

        /// <summary>
        /// "True" if grips are displayed, "False" otherwise
        /// </summary>
        
        public bool GripsOn { get; set; } 
        
        /// <summary>
        /// Gets the parameter of the start of the marker into its parent curve
        /// </summary>
		public double StartParam
		{
			get
            {
                //Note: this is across all sizes
				Curve parentCurve = GetParentGeometry(string.Empty, true);
                double res = 0.0;

                // If the length lookup fails, the start falls back to the far end T1, not to T0.
                // With no parent the result is 0.
                if (parentCurve != null && !parentCurve.LengthParameter(DistanceFromStart, out res))
                    return parentCurve.Domain.T1;
				
                return res;
			}
		}

        /// <summary>
        /// Gets the parameter of the end of the marker into its parent curve
        /// </summary>
        public double EndParam
        {
            get
            {
                //Note: this is across all sizes
				Curve parentCurve = GetParentGeometry(string.Empty, true);
                double res = 0.0;

                // Converts the distance from the end into a length from the start; if that fails
                // the end falls back to T0, mirroring StartParam.
                if (parentCurve != null && !parentCurve.LengthParameter(parentCurve.GetLength() - DistanceFromEnd, out res))
                    return parentCurve.Domain.T0;
				
                return res;
			}
        }

        /// <summary>
        /// True if the marker is a multimarker
        /// </summary>
        public bool IsMultiMarker => Siblings.Count > 0;

        protected internal override void Write(IOutputArchive archive, uint version)
        {
            base.Write(archive, version);
            // The field order here must match Read exactly. New fields can only be appended, and
            // the percentages come last so older readers still work.
            archive.WriteDouble(DistanceFromStart);
            archive.WriteDouble(DistanceFromEnd);
            archive.WriteDouble(MarkerHeight);
            archive.WriteDouble(BaselineOffset);
            archive.WriteDouble(CapSize);
            archive.WriteBool(OffsetFlip);
            archive.WriteBool(CapFlip);
            archive.WriteInt(GroupIndex);
            archive.WriteGuidArray(Siblings);
            // The shape is written as its int value, and Read casts it back the same way.
            archive.WriteInt((int) Shape); //Must save as int until all the supported versions are at least 2018
            archive.WriteDouble(m_percentageFromStart);
            archive.WriteDouble(m_percentageFromEnd);
        }
        protected internal override void Read(IInputArchive archive, uint version)
        {
            base.Read(archive, version);
            // Goes through the setters, so the percentages are recomputed from the current parent;
            // the stored percentages read later overwrite them in newer files.
            DistanceFromStart = archive.ReadDouble();
            DistanceFromEnd = archive.ReadDouble();
            MarkerHeight = archive.ReadDouble();
            BaselineOffset = archive.ReadDouble();
            CapSize = archive.ReadDouble();
            OffsetFlip = archive.ReadBool();
            CapFlip = archive.ReadBool();
            
            // Files at version 6 or below carry no group data, so GroupIndex and Siblings keep
            // whatever they already hold.
            if (version > 6)
            {    
                GroupIndex = archive.ReadInt();
                Guid[] idArray = archive.ReadGuidArray();
                // Cleared before filling so reading into a reused node does not duplicate sibling
                // ids.
                Siblings.Clear();
                for (int i = 0; i < idArray.Length; i++)
                {
                    Siblings.Add(idArray[i]);
                }
            }
            if (version >= Persistency.Version2018R2)
            {
                Shape = (ShapeType) archive.ReadInt();
            }
            if (version >= Persistency.Version2020R1)
            {
                // For older files the percentages stay as the setters left them, or -1 with no
                // parent, and CreateGeometry derives them later from the distances.
                m_percentageFromStart = archive.ReadDouble();
                m_percentageFromEnd = archive.ReadDouble();
            }
            // Files older than the 2022 R2 format are flagged so other code can treat them
            // differently.
            if (version < Persistency.Version2022R2) IsOldVersion = true;
        }

        /// <summary>
        /// Calculates the correct order to store start and end parameters to display the correct geometry
        /// </summary>
        /// <param name="doc">THe valid RhinoDoc document in which the marker is</param>
        public void OrderParameters(RhinoDoc doc)
        {
            // With no registered parent the stored order is left unchanged.
            PatternNode parent = NodeRegistry.Get(doc, ParentObjectId);
            if (parent == null)
                return;

            Curve parentCurve = parent.GetCachedCurve();
            parentCurve.NormalizedLengthParameter(m_percentageFromStart, out double startNormParam);
            // The end position is 1 minus the end percentage because that percentage is measured
            // from the curve's end.
            parentCurve.NormalizedLengthParameter(1 - m_percentageFromEnd, out double endNormParam);
            double parentLength = parentCurve.GetLength();

            //Case 1: Start > End
            if (startNormParam > endNormParam)
            {
                // Swaps the distances as complements of the parent length, e.g. on a 100 long
                // curve start 70 and end 20 become start 80 and end 30.
                Utility.Swap(ref startNormParam, ref endNormParam);
                double newEndDist = parentLength - DistanceFromEnd;
                DistanceFromEnd = parentLength - DistanceFromStart;
                DistanceFromStart = newEndDist;
            }

            //Case 2: parent is closed
            if (parentCurve.IsClosed)
            {
                //Do not use LengthParameter, it can cause issues to other stuff
                double distFromOrigin = parentCurve.GetLength(new Interval(parentCurve.Domain.T0, startNormParam));
                // The sum of the two outer pieces is the length of the path that wraps across the
                // seam of the closed curve.
                double distFromEnd = parentCurve.GetLength(new Interval(endNormParam, parentCurve.Domain.T1));

                double directPath = parentCurve.GetLength(new Interval(startNormParam, endNormParam)); 
                // When the wrap-around path is shorter than the direct one, the marker is turned
                // to lie across the seam.
                if (directPath > distFromOrigin + distFromEnd)
                {
                    //The user wants to select the longest path only if explicitly requested (the wants to create a S shaped marker
                    //which cannot be told apart from 2 segment tracing directly from the two end extremes 
                    Utility.Swap(ref startNormParam, ref endNormParam);
                    double newEndDist = parentLength - DistanceFromEnd;
                    DistanceFromEnd = parentLength - DistanceFromStart;
                    DistanceFromStart = newEndDist;
                }
            }
        }

        public override bool EvaluateNode(string size = "")
        {
            RhinoDoc doc = GetDoc();
            RhinoObject parentObj = Utility.FindObject(doc, ParentObjectId);
            if (parentObj == null)
                return false;
            PatternNode parent = NodeRegistry.AcquireNode(doc, parentObj);
            if (parent == null)
            {
                Logger.Error("Cannot retrieve base line");
                return false;
            }
            // A null parent curve is not checked here; DuplicateCurve would then throw.
            Curve parentCrv = parent.GetPureCachedCurve(size);
            
            Curve crv = CreateGeometry(parentCrv.DuplicateCurve());
            if (crv == null)
            {
                Logger.Error("Couldn't create marker geometry");
                return false;
            }
            
            RhinoObject markObj = Utility.FindObject(doc, RhinoId);
            // An existing object is replaced in place; while grips are on the curve is left alone
            // and the flag is reset, so only the next evaluation rebuilds it.
            if (RhinoId != Guid.Empty && markObj != null)
            {
                if (!GripsOn)
                {
                    ReplaceCurve(doc, RhinoId, crv, size);
                }
                else
                {
                    GripsOn = false;
                }
            }
            else
            {
                Guid oldID = RhinoId;
                ObjectAttributes atts = doc.CreateDefaultAttributes();
                atts.ColorSource = ObjectColorSource.ColorFromObject;
                atts.ObjectColor = GetDefaultNodeColor();
                atts.Name = GenerateName();
                RhinoId = AddCurve(doc, crv, atts, size);
                // The old id is passed so the parent can swap its child link from the stale id to
                // the new object.
                parent.ReplaceChild(this, oldID);
            }
            // Children are evaluated after the marker has its final RhinoId so they resolve
            // against the new object.
            EvaluateChildren(doc, size);
            return true;
        }

        private static Curve OffCurve(Curve crv, double dist)
        {
            if (crv == null)
                return null;

            // A zero offset returns the same instance, so callers that change the result also
            // change the input segment.
            if (dist == 0)
                return crv;

            Interval domain = crv.Domain;
            //We try to offset twice: first on the mid point (and reverse the curv direction) and the on the mid point between the t0 and t1
            //because note that  Curve.Offset is quirky and can fail in some cases
            Point3d ptToCheck = crv.PointAt(domain.Mid) + MathHelper.GetOffsetVector(crv, domain.Mid) * dist;
            // The offset side is picked by a point moved off the curve by dist, so the sign of
            // dist chooses the side while the offset length uses its absolute value.
            Curve[] offset = crv.Offset(ptToCheck, Vector3d.ZAxis, Math.Abs(dist), 0.01, CurveOffsetCornerStyle.Round);
            Curve offsetted = null;
            if (offset != null)
            {
                // Several pieces are joined; only the first joined curve is kept.
                if (offset.Length > 1) //Offset can fail
                {
                    offset = Curve.JoinCurves(offset);
                }
                offsetted = offset[0];
            }

            double tparam;
            double minLength = 0.333 * crv.GetLength();
            // A result shorter than a third of the source, e.g. under 10 for a 30 long segment, or
            // not passing within 0.1 of the check point, is treated as a failed offset.
            if (offsetted == null || !offsetted.ClosestPoint(ptToCheck, out tparam, 0.1) || offsetted.GetLength() < minLength) 
            {
                // Retries at the quarter of the domain, e.g. domain 0 to 8 gives 2.
                double halfMinAndMid = (domain.Mid - domain.Min) * 0.5 + domain.Min;
                ptToCheck = crv.PointAt(halfMinAndMid) + MathHelper.GetOffsetVector(crv, halfMinAndMid) * dist;
                offset = crv.Offset(ptToCheck, Vector3d.ZAxis, Math.Abs(dist), 0.01, CurveOffsetCornerStyle.Round);
                // Only the first piece of the retry is checked; if this also fails, the first
                // attempt's result, possibly null or too short, is returned.
                if (offset != null && offset[0].ClosestPoint(ptToCheck, out tparam, 0.1))
                {
                    offsetted = offset[0];
                }
                //Well.. we did our best...
            }
            return offsetted;
        }

        public static Curve GetBaseCurve(Curve baseCurve, double startParam, double endParam)
        {
            Curve baseSegment = null;
            Curve[] curves = null;
            Curve c1 = null;
            Curve c2 = null;
            Interval baseDomain = baseCurve.Domain;
            if (baseCurve.IsClosed)
            {
                // On a closed curve a start after the end means the segment crosses the seam, so
                // it is built from two trims joined at the seam.
                if (endParam < startParam)
                {
                    c1 = baseCurve.Trim(startParam, baseDomain.Max);
                    c2 = baseCurve.Trim(baseDomain.Min, endParam);
                    // If both trims are null the join gets two nulls, and curves[0] relies on
                    // whatever the join returns.
                    if (c1 == null && c2 != null)
                        curves = new [] { c2 };
                    else if (c1 != null && c2 == null)
                        curves = new [] { c1 };
                    else
                        curves = GeometryUtility.JoinCurves(new List<Curve> { c1, c2 });

                    baseSegment = curves[0]; 
                }
                else
                {
                    // Start and end within 0.01 on a closed curve select the whole curve rather
                    // than an empty piece.
                    if (RhinoMath.EpsilonEquals(startParam, endParam, 0.01)) //This is needed because startParam and endParam of markers are only calculated
                    {                                                        //after the main dialog is open, leaving markers with "default" values
                        startParam = baseDomain.T0;
                        endParam = baseDomain.T1;
                    }
                    baseSegment = baseCurve.Trim(startParam, endParam);
                }
            }
            else
            {
                // Open curves cannot wrap, so the order is simply normalised.
                if (startParam > endParam)
                    Utility.Swap(ref startParam, ref endParam);
                baseSegment = baseCurve.Trim(startParam, endParam);
            }
            return baseSegment;
        }

        public void OrderParameters(Curve baseCurve, ref double startParam, ref double endParam)
        {
            // Unlike the document overload, this works on raw parameters and changes only the ref
            // arguments, not the node's stored distances.
            if (baseCurve.IsClosed)
            {
                if (startParam > endParam)
                    Utility.Swap(ref startParam, ref endParam);

                double distanceFromOrigin = baseCurve.GetLength(new Interval(baseCurve.Domain.T0, startParam));
                double distanceFromEnd = baseCurve.GetLength(new Interval(endParam, baseCurve.Domain.T1));

                double directPath = baseCurve.GetLength(new Interval(startParam, endParam));
                // After the swap, start is greater than end, and GetBaseCurve reads that as the
                // segment crossing the seam.
                if (directPath > distanceFromOrigin + distanceFromEnd)
                {
                    //The user wants to select the longest path only if explicitly requested (the wants to create a S shaped marker
                    //which cannot be told apart from 2 segment tracing directly from the two end extremes 
                    Utility.Swap(ref startParam, ref endParam);
                }
            }
            else
            {
                if (startParam > endParam)
                    Utility.Swap(ref startParam, ref endParam);
            }
        }

        public void ApplyProperties(GeometryData data, bool excludeDistances = false)
        {
            CapFlip = data.CapFlip;
            CapSize = data.CapSize;
            OffsetFlip = data.OffsetFlip;
            MarkerHeight = data.MarkerHeight;
            
            if (!excludeDistances)
            {
                // GetParentGeometry is called with its default arguments, unlike the property
                // getters that pass string.Empty and true.
                Curve parentCrv = GetParentGeometry();
                // Distances are measured from the domain ends, so the data's params must belong to
                // that same curve.
                DistanceFromStart = parentCrv.GetLength(new Interval(parentCrv.Domain.Min, data.StartParam));
                DistanceFromEnd = parentCrv.GetLength(new Interval(data.EndParam, parentCrv.Domain.Max));
            }
            
            Shape = data.Shape;
            // Goes through the setter, so a negative offset in the data is stored as its absolute
            // value.
            BaselineOffset = data.BaselineOffset;
        }

        public Curve CreateShortGeometry(Curve baseCurve,  double startParam, double endParam)
        {
            double baseLength = baseCurve.GetLength();
            // The ordering is done on local copies; the node itself is not changed.
            OrderParameters(baseCurve, ref startParam, ref endParam);
            // The data is copied from the node first, and its params are then replaced with the
            // ordered ones.
            GeometryData data = new GeometryData(this);
            data.StartParam = startParam;
            data.EndParam = endParam;
            return CreateGeometryFromData(baseCurve, data);
        }
        
        /// <summary>
        /// Creates the marker geometry based on given distances respect to its parent; if no distances are given the geometry is created stored distances
        /// </summary>
        /// <param name="baseCurve"> The parent of the marker, it will be used to calculate the marker parameters
        /// <param name="startDist">Distance from the start of the pattern of the address, defaults to the unset value to use stored geometry distance
        /// <param name="endDist">Distance from the end of the pattern of the address, defaults to the unset value to use stored geometry distance
        /// </param>
        /// <returns>The marker geometry</returns>
        /// <throws name="Indexoutofrange"> If the curve has not at least two segments</throws>
        public Curve CreateGeometry(Curve baseCurve, double startDist = RhinoMath.UnsetValue, double endDist = RhinoMath.UnsetValue)
        {
            double parentLength = baseCurve.GetLength();
                   
            double startParam;
            // UnsetValue means the stored percentages are used; any other value is a distance
            // measured along baseCurve.
            if (startDist == RhinoMath.UnsetValue)
            {
                // Caches a percentage derived from the legacy distance so later evaluations follow
                // the parent's length.
                if (m_percentageFromStart == -1)
                {
                    m_percentageFromStart = m_distanceFromStart / parentLength;
                    //needed in case a marker is was created in a beta version. Immediately after a marker is created when values changes
                    //this is done by PatternNode
                }
                // A failed lookup falls back to the curve start, and the end below falls back to
                // the curve end.
                if (!baseCurve.NormalizedLengthParameter(m_percentageFromStart, out startParam))
                    startParam = baseCurve.Domain.T0;
            }
            else
            {
               startParam = GeometryUtility.GetLengthParameter(baseCurve, startDist);
            }

            double endParam;
            if (endDist == RhinoMath.UnsetValue)
            {
                if (m_percentageFromEnd == -1)
                {
                    m_percentageFromEnd = m_distanceFromEnd / parentLength;
                }
                if (!baseCurve.NormalizedLengthParameter(1 - m_percentageFromEnd, out endParam))
                    endParam = baseCurve.Domain.T1;
            }
            else
            {
                // endDist is measured from the end, so it is turned into a length from the start,
                // e.g. 20 on a 100 long curve becomes 80.
                endParam = GeometryUtility.GetLengthParameter(baseCurve, parentLength - endDist, true);
            }

            GeometryData data = new GeometryData(this);
            data.StartParam = startParam;
            data.EndParam = endParam;
            return CreateGeometryFromData(baseCurve, data);
        }
        
        /// <summary>
        /// Creates a marker geometry with the given data 
        /// </summary>
        /// <param name="baseCurve"> The parent of the marker, it will be used to calculate the marker parameters</param>
        /// <param name="data"> The data of the marker to create</param>
        /// <returns>The marker geometry</returns>
        /// <throws name="Indexoutofrange"> If the curve has not at least two segments</throws>
        public static Curve CreateGeometryFromData(Curve baseCurve, GeometryData data)
        {
            double startParam = data.StartParam;
            double endParam = data.EndParam;
            // Closed curves keep start greater than end to mean the segment crosses the seam.
            if (startParam > endParam && !baseCurve.IsClosed)
                Utility.Swap(ref startParam, ref endParam);
            
            // A span under 0.01 in parameter space is drawn as a straight tick of MarkerHeight,
            // centred on the curve at the start.
            if (Math.Abs(endParam - startParam) < 0.01)
            {
                //We have to create a small segment
                double halfHeight = data.MarkerHeight * 0.5;
                Point3d pt1 = baseCurve.PointAt(startParam) + MathHelper.GetOffsetVector(baseCurve, startParam, true) * halfHeight;
                Point3d pt2 = baseCurve.PointAt(startParam) + MathHelper.GetOffsetVector(baseCurve, startParam, false) * halfHeight;
                return new LineCurve(pt1, pt2);
            }                        
            return ActualCreateGeometry(baseCurve, data, startParam, endParam);
        }

        private static Curve ActualCreateGeometry(Curve baseCurve, GeometryData data, double startParam, double endParam)
        { 
            Curve baseSegment = GetBaseCurve(baseCurve, startParam, endParam);
            // OffsetFlip puts the marker on the other side by negating the offset distance.
            double baseOffset = data.OffsetFlip ? -data.BaselineOffset : data.BaselineOffset;
            Curve topSegment = null;
            Curve offsettedSegment = null;
            double halfHeight = data.MarkerHeight * 0.5;

            //Offsetted curves
            if (data.MarkerHeight == 0.0)
            {
                topSegment = OffCurve(baseSegment, baseOffset);
                return CreateCap(topSegment, data, data.Shape == ShapeType.Square); //Creates cap
            }
            // When exactly one of the two flips is set, the two edges trade places so the cap
            // faces the other way.
            if (data.CapFlip ^ data.OffsetFlip)
            {
                topSegment = OffCurve(baseSegment, baseOffset - halfHeight);
                offsettedSegment = OffCurve(baseSegment, baseOffset + halfHeight);
            }
            else
            {
                topSegment = OffCurve(baseSegment, baseOffset + halfHeight);
                offsettedSegment = OffCurve(baseSegment, baseOffset - halfHeight);
            }

            // Checked before the switch, so even the Line shape fails if either edge cannot be
            // offset.
            if (topSegment == null || offsettedSegment == null)
            {
                Logger.Error("Cannot offset segments for marker creation");
                return null;
            }
            
            switch (data.Shape)
            {
                case ShapeType.Square:
                    return CreateSquaredGeometry(topSegment, data, offsettedSegment);
                case ShapeType.Rounded:
                    return CreateRoundedGeometry(topSegment, offsettedSegment, data, true);
                case ShapeType.RoundedNoCap:
                    return CreateRoundedGeometry(topSegment, offsettedSegment, data, false);
                case ShapeType.Line:
                    return OffCurve(baseSegment, baseOffset);
                default:
                    // An unknown shape is written back to the settings as Square, the same as the
                    // geometry drawn here.
                    NodeSettings.SetNumber(NodeSettings.MarkerTypeKey, (int) ShapeType.Square);
                    return CreateSquaredGeometry(topSegment, data, offsettedSegment);
            }
        }

        /// <summary>
        /// The parameter names are swapped compared with the caller: baseSegment receives the top
        /// edge and topSegment the opposite edge.
        /// </summary>
        private static Curve CreateSquaredGeometry(Curve baseSegment, GeometryData data, Curve topSegment)
        {
            //The geometry is the join of the base curve, its offset, a line on one side and a segment on the starting point
            LineCurve line1 = new LineCurve(topSegment.PointAtStart, baseSegment.PointAtStart);
            LineCurve line2 = new LineCurve(baseSegment.PointAtEnd, topSegment.PointAtEnd);
            
            // The cap is added only when it fits in the edge; otherwise the edge is used as it is.
            if (data.CapSize < topSegment.GetLength())
            {
               topSegment = CreateCap(topSegment, data, true); 
            }
            
            // Reversed so the four pieces make one loop: side line, one edge forward, side line,
            // other edge back.
            topSegment.Reverse(); // The other segment always goes in reverse direction
            // Now join everything TOGETHER!
            Curve[] joined = GeometryUtility.JoinCurves(new List<Curve> { line1, baseSegment, line2, topSegment });
            if (joined.Length != 1)
            {
                //This shouldn't happen
                Logger.Error("Marker creation returned more than one curve or no curve at all");
                // On a failed join only the single edge is returned instead of a closed outline.
                return baseSegment;
            }
            return joined[0];
        }

        private static Curve CreateCap(Curve segment, GeometryData data, bool isTriangleShape)
        {
            List<Curve> curves = new List<Curve>();
            double length = segment.GetLength();
            // A cap longer than the segment is skipped and the segment is returned unchanged.
            if (data.CapSize > length)
                return segment;

            double param;
            //Trim the segment
            segment.LengthParameter(length*0.5 - data.CapSize * 0.5, out param);
            double param2;
            segment.LengthParameter(length*0.5 + data.CapSize * 0.5, out param2);
            double param3;
            segment.LengthParameter(length*0.5, out param3);
            Point3d trim1 = segment.PointAt(param);
            Point3d trim2 = segment.PointAt(param2);
            // The cap tip sits half the cap size off the middle, on the side set by the flip pair,
            // e.g. 1 for a cap of 2.
            Point3d trim3 = segment.PointAt(param3) - MathHelper.GetOffsetVector(segment, param3, data.CapFlip ^ data.OffsetFlip) * (data.CapSize * 0.5);
            // A null leading piece is skipped, but the trailing piece below is added even if it is
            // null.
            Curve trimmed = segment.Trim(segment.Domain.Min, param);
            if (trimmed != null)
                curves.Add(trimmed);
            if (isTriangleShape)
            {
                curves.Add(new LineCurve(trim1, trim3));
                curves.Add(new LineCurve(trim3, trim2));
            }
            else
            {
                curves.Add(new ArcCurve(new Arc(trim1, trim3, trim2)));
            }
            curves.Add(segment.Trim(param2, segment.Domain.Max));
            Curve[] joined = GeometryUtility.JoinCurves(curves);
            if (joined.Length != 1)
            {
                //This shouldn't happen
                Logger.Error("Marker creation returned more than one curve or no curve at all");
            }
            // Index 0 is read even after a failed join, so an empty result would throw here.
            return joined[0];
        }

        private static Curve CreateRoundedGeometry(Curve baseSegment, Curve topSegment, GeometryData data, bool drawCap)
        {
            double markerHeight = data.MarkerHeight;
            List<Curve> markerSegments = new List<Curve>();
            // Without a cap, the cap size does not count toward the space needed for rounding.
            int intCapFlag = drawCap ? 1 : 0;
            double curveEdgeLength = topSegment.GetLength();
            
            //The top segment is trimmed to have the proper height and size, then two arc seal the gap
            if (curveEdgeLength > data.CapSize * intCapFlag + 2 * markerHeight)
            {
                double startParam;
                // Cuts MarkerHeight from each end so the two arcs can bridge the gap back to the
                // other edge.
                topSegment.LengthParameter(markerHeight, out startParam);
                double endParam;
                topSegment.LengthParameter(curveEdgeLength - markerHeight, out endParam);
                topSegment = topSegment.Trim(new Interval(startParam, endParam));
                if (drawCap && curveEdgeLength > data.CapSize)
                {
                    topSegment = CreateCap(topSegment, data, false); //Creates cap 
                }
                topSegment.Reverse();

                //Now I have to create two segments closing the curve 
                Vector3d rightExtreme = -MathHelper.GetOffsetVector(baseSegment, baseSegment.Domain.Max, data.CapFlip ^ data.OffsetFlip);
                Vector3d topTangent = topSegment.TangentAt(topSegment.Domain.Max);

                ArcCurve arc1 = new ArcCurve(new Arc(baseSegment.PointAtEnd, rightExtreme, topSegment.PointAtStart));
                ArcCurve arc2 = new ArcCurve(new Arc(topSegment.PointAtEnd, topTangent, baseSegment.PointAtStart));
               
                //Joining the segments
                markerSegments.Add(baseSegment);
                markerSegments.Add(arc1);
                markerSegments.Add(topSegment);
                markerSegments.Add(arc2);
            }
            else
            {
                if (drawCap && curveEdgeLength > data.CapSize)
                {
                    topSegment = CreateCap(topSegment, data, false); //Creates cap
                }
                topSegment.Reverse();
                //Two curve are too small to rounded but the same joining line will end up being the correct geometry, just joining stuffs
                markerSegments.Add(baseSegment);
                // The edge is too short for arcs, so straight lines close the outline.
                markerSegments.Add(new LineCurve(baseSegment.PointAtEnd, topSegment.PointAtStart));
                markerSegments.Add(topSegment);
                markerSegments.Add(new LineCurve(topSegment.PointAtEnd, baseSegment.PointAtStart));
            }
            
            //Join everything together
            Curve[] joined = GeometryUtility.JoinCurves(markerSegments);
            if (joined.Length != 1)
            {
                //This shouldn't happen
                Logger.Error("Marker creation returned more than one curve or no curve at all");
            }
            
            // Index 0 is read even after a failed join, so an empty result would throw here.
            return joined[0];
        }

        // If there is no base offset the marker is a line! Otherwise the formatting will be wrong
        
        public Curve GetMarkerAsLine(string size, bool applyStacking = true)
        {
            // Unlike the cut geometry this can use a size and stacking, so StartParam and
            // EndParam, which use the default parent, may not match this curve.
            Curve parentCurve = GetParentGeometry(size, applyStacking);
            if (parentCurve == null)
                return null;
            
            Curve baseSegment = GetBaseCurve(parentCurve, StartParam, EndParam);
            if (baseSegment == null)
                return null;

            Curve baseCurve;
            double baseOffset = OffsetFlip ? -BaselineOffset : BaselineOffset;
            // A zero offset returns the trimmed segment itself, with no offset.
            if (baseOffset != 0)
                baseCurve = OffCurve(baseSegment, baseOffset);
            else
                baseCurve = baseSegment;

            return baseCurve;
        }
        
        protected override Color ExtractNodeColor()
        {
            return NodeSettings.MarkerColor;
        }

        protected internal override string GenerateName()
        {
            // The progressive id is assigned on first use, so the name stays the same afterwards.
            if (ProgressiveId == -1)
                SetProgressiveId();
            return $"{I18n.Tr("marker")} ({ProgressiveId})";
        }

        protected override void FillWithSpecificAncestors(List<PatternNode> ancestors) { }

        protected internal override bool UpdateAncestors(Dictionary<Guid, Guid> idMap)
        {
            bool res = true;
            // A parent id that is only a mapped value is still valid; an id that is neither a key
            // nor a value means the parent is gone.
            if (idMap.ContainsKey(ParentObjectId))
                ParentObjectId = idMap[ParentObjectId];
            else if (!idMap.ContainsValue(ParentObjectId)) // If this value is not the new value of an mapping, it means that it doesn't exists anymore
                res = false;
            for (int ii = 0; ii < Siblings.Count; ii++)
            {
                Guid siblingObjId = Siblings[ii];
                // Unmapped siblings keep their old id, and this never makes the result false.
                if (idMap.ContainsKey(siblingObjId))
                    Siblings[ii] = idMap[siblingObjId];
            }
            return res;
        }

        protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
        {
            // Read while still attached to the old parent, because the getters go through the
            // current parent curve.
            double oldDistFromStart = DistanceFromStart;
            double oldDistFromEnd = DistanceFromEnd;
            oldAncestor.RemoveDependent(this);
            newAncestor.AddChild(this);

            Curve oldCurve = oldAncestor.GetCachedCurve();
            if (oldCurve == null)
                return false;
            Curve newCurve = newAncestor.GetCachedCurve();
            if (newCurve == null)
                return false;

            bool join = type == ReplacementType.Join;
            if (join)
            {
                //Recalculate marker start/end parameters
                bool swapped = (m_percentageFromStart + m_percentageFromEnd) > 1;
                
                double newCurveLength = newCurve.GetLength();
                // The start is mapped with reverse set to true and the end with reverse set to
                // false, and both become percentages of the new length.
                double newNormStart = MathHelper.ReparametrizeDistance(oldDistFromStart, oldCurve, newCurve, join, true);
                m_percentageFromStart = newNormStart / newCurveLength;
                double newNormEnd = MathHelper.ReparametrizeDistance(oldDistFromEnd, oldCurve, newCurve, join, fromStart: false);
                m_percentageFromEnd = newNormEnd / newCurveLength;
                
                //Check wether "sense" of the marker is preserved
                //if value is different from previous, the marker has been flipped
                if (swapped != (m_percentageFromStart + m_percentageFromEnd) > 1)
                {
                    OffsetFlip = !OffsetFlip;
                   
                    if (newCurve.IsClosed)
                    {
                        //Because one of them has been swapped false back to true
                        double tmpPercStart = m_percentageFromStart;
                        // On a closed curve the ends are swapped as complements, e.g. 0.3 and 0.8
                        // become 0.2 and 0.7.
                        m_percentageFromStart = 1 - m_percentageFromEnd;
                        m_percentageFromEnd = 1 - tmpPercStart;
                    }
                }
            }
            
            // A replaced marker leaves its multimarker set; the remaining siblings go to a new
            // group.
            if (IsMultiMarker)
            {
                RemoveFromSiblings();
            }
            return true;
        }
        
        private void RemoveFromSiblings()
        {
            RhinoDoc doc = GetDoc();
            // The old group is deleted and a new one is made for the rest, so this marker is never
            // added back.
            doc.Groups.Delete(GroupIndex);
            
            int newGroupIndex = doc.Groups.Add();
            foreach (Guid guid in Siblings)
            {
                if (guid == RhinoId)
                    continue;   //Do not touch yourself, otherwise the marker won't be placed
                
                doc.Groups.AddToGroup(newGroupIndex, guid);
                MarkerNode mn = NodeRegistry.Get<MarkerNode>(DocId, guid);
                if (mn != null)
                {
                    // Each remaining sibling drops this marker's id but keeps its own id in its
                    // list.
                    mn.Siblings.Remove(RhinoId);
                    mn.GroupIndex = newGroupIndex;
                }
            }
            
            Siblings.Clear();
        }
        
        public override Curve GetFullCurve() => null;

        protected override DependantNode CloneNode()
        {
            // Siblings and GroupIndex are not copied, so a clone always starts as a single marker.
            MarkerNode mark = MarkerNode.Create(NodeRegistry.Get(DocId, ParentObjectId));
            mark.BaselineOffset = BaselineOffset;
            mark.CapFlip = CapFlip;
            mark.CapSize = CapSize;
            // Distances go through the setters against the clone's parent, so the percentages are
            // computed on that curve.
            mark.DistanceFromEnd = DistanceFromEnd;
            mark.DistanceFromStart = DistanceFromStart;
            mark.MarkerHeight = MarkerHeight;
            mark.OffsetFlip = OffsetFlip;
            mark.Shape = Shape;
            return mark;
        }

        public bool ShouldBeHighlighted(RhinoDoc doc = null)
        {
            if (IsVisible)
            {
                if (doc != null && RhinoId != Guid.Empty)
                {
                    RhinoObject obj = Utility.FindObject(doc, RhinoId);
                    // A marker whose object is missing or whose layer is hidden is never
                    // highlighted.
                    if (obj == null || (!doc.Layers[obj.Attributes.LayerIndex].IsVisible))
                    {
                        return false;
                    }
                }
                // Only flat markers are highlighted: zero height or the Line shape.
                if (MarkerHeight == 0 || Shape == ShapeType.Line)
                    return true;
            }
            return false;
        }

        public override NodeSemantic GetNodeSemantic()
        {
            return NodeSemantic.Marker;
        }

        public override GeometryUnion CreateGeometryForSemantic(GeometrySemantic semantic, string size)
        {
            // Cut and generic output use the full cached outline; pen output uses the centre line
            // from GetMarkerAsLine.
            if (semantic == GeometrySemantic.CutMarker || semantic == GeometrySemantic.Generic)
            {
                Curve crv = GetCachedCurve(size);
                if (crv == null)
                    return GeometryUnion.Invalid;
                return new GeometryUnion(crv);
            }
            
            if (semantic == GeometrySemantic.PenMarker)
            {
                Curve line = GetMarkerAsLine(size);
                if (line == null)
                    return GeometryUnion.Invalid;
                return new GeometryUnion(line);
            }
            
            return GeometryUnion.Invalid;
        }

        protected internal override bool FillWithPreview(ref Dictionary<Guid, Curve> previewDict)
        {
            // Overwrites any earlier preview for this marker; false means the parent has no
            // preview.
            if (previewDict.ContainsKey(ParentObjectId))
            {
                previewDict[RhinoId] = CreateGeometry(previewDict[ParentObjectId]);
                return true;
            }
            return false;
        }

        public static List<Curve> CreateEqualGeometries(Curve baseCurve, int count, GeometryData data, double distancePercentage, double lengthPercentage, ref List<double> distFromStart, ref List<double> distFromEnd, out List<double> startParams, out List<double> endParams)
        {
            startParams = new List<double>();
            endParams = new List<double>();
            
            double length = baseCurve.GetLength();
            // The curve is split into count equal steps; count 0 gives an infinite step.
            double stepLength = length / count;
            double distFStart = distancePercentage * 0.01;
            // Percentages are 0 to 100, e.g. length 100, count 4 and length 50 give a step of 25
            // and a marker 12.5 long.
            double actualStepDistance = stepLength * lengthPercentage * 0.01;
            double distFEnd;
            if (baseCurve.IsClosed)
            {
                // On closed curves the start shift is a fraction of the whole step, since a marker
                // may wrap past the seam.
                distFEnd = actualStepDistance + distFStart * stepLength;
                distFStart = distFStart * stepLength;
            }
            else
            {
                // On open curves the shift uses only the free part of the step, so 100% puts the
                // marker flush with the step's end.
                distFEnd = actualStepDistance + distFStart * (stepLength - actualStepDistance);
                distFStart = distFStart * (stepLength - actualStepDistance);
            }
            
            List<Curve> newSegments = new List<Curve>();
            distFromStart.Clear();
            distFromEnd.Clear();
            
            for (int ii = 0; ii < count; ii++)
            {
                double actualDistFEnd = length - distFEnd;
                // On closed curves the overrun wraps back to the start; on open curves it is
                // clamped to the curve end.
                if (distFEnd > length)
                {
                    if (baseCurve.IsClosed)
                        actualDistFEnd = length - (distFEnd - length);
                    else
                        distFEnd = length; //Can happen when step is 1 
                }

                distFromStart.Add(distFStart);
                distFromEnd.Add(actualDistFEnd);

                // The same data object is reused on every pass, so only the params change between
                // markers.
                data.StartParam = GeometryUtility.GetLengthParameter(baseCurve, distFStart);
                data.EndParam = GeometryUtility.GetLengthParameter(baseCurve, length - actualDistFEnd, true);
                startParams.Add(data.StartParam);
                endParams.Add(data.EndParam);
                
                // A null geometry is skipped, but its distances and params have already been added
                // to the lists.
                Curve crv = CreateGeometryFromData(baseCurve, data);
                if (crv != null)
                {
                    newSegments.Add(crv);
                }

                distFStart += stepLength;
                distFEnd += stepLength;
            }

            return newSegments;
        }
        
        public static void RegroupMultimarkers(RhinoDoc doc, HashSet<MarkerNode> movedMarkers, Dictionary<int, HashSet<MarkerNode>> groups)
        {
            Dictionary<int, int> indexChanges = new Dictionary<int, int>();
            // Returns the first group holding the marker, or -1 when none does.
            Func<MarkerNode, int> fetchGroup = marker =>
            {
                foreach (var pair in groups)
                {
                    if (pair.Value.Contains(marker))
                        return pair.Key;
                }
                return -1;
            };
            foreach (MarkerNode marker in movedMarkers) 
            {
                int oldGroupIndex = fetchGroup(marker);
                //Marker has been moved out of all groups:
                foreach (int key in new List<int>(groups.Keys)) 
                {
                    HashSet<MarkerNode> set = groups[key];
                    if (set.Contains(marker))
                    {
                        //Marker has to be removed from the group it was
                        set.Remove(marker);
                        // Every moved marker from one old group goes to a single new group, so
                        // markers moved together stay together.
                        if (indexChanges.ContainsKey(oldGroupIndex))
                        {
                            groups[indexChanges[oldGroupIndex]].Add(marker);
                        }
                        else
                        {
                            // Adding to groups while looping over a copy of its keys is allowed;
                            // the outer loop works on that copy.
                            int newIndex = doc.Groups.Add("Markers group");
                            groups.Add(newIndex, new HashSet<MarkerNode> { marker });
                            indexChanges.Add(oldGroupIndex, newIndex);
                        }
                        break;
                    }
                }
            }            
            foreach (var pair in groups)
            {
                HashSet<MarkerNode> markers = pair.Value;
                // A group left with one marker or none is no longer a multimarker, so it is
                // dissolved and its doc group deleted.
                if (markers.Count <= 1)
                {
                    //Not a proper marker anymore, remove
                    foreach (MarkerNode mm in markers)
                    {
                        mm.GroupIndex = -1;
                        mm.Siblings.Clear();
                    }
                    doc.Groups.Delete(pair.Key);
                }
                else
                {
                    foreach (MarkerNode mm in markers)
                    {
                        mm.GroupIndex = pair.Key;
                        doc.Groups.AddToGroup(pair.Key, mm.RhinoId);
                        mm.Siblings.Clear();
                        foreach (MarkerNode mm2 in markers)
                        {
                            // The sibling list of each marker includes the marker's own id.
                            mm.Siblings.Add(mm2.RhinoId);
                        }
                    }
                }
            }
        }

        public override NodePropertyCollection GetNodeProperties()
        {
            return new MarkerNodeProperties();
        }

        private class MarkerNodeProperties : NodePropertyCollection
        {
            internal MarkerNodeProperties()
            {
                CanFlip = true;
                string cat = I18n.Tr("Marker");
                TranslateProperty(nameof(CapSize), I18n.Tr("Cap size"), cat);
                // The names are these wrapper properties, not the node's BaselineOffset and
                // MarkerHeight.
                TranslateProperty(nameof(Offset), I18n.Tr("Offset"), cat);
                TranslateProperty(nameof(Height), I18n.Tr("Height"), cat);
                TranslateProperty(nameof(Shape), I18n.Tr("Shape"), cat);
            }

            private MarkerNode GetMarkerNode()
            {
                // The getters show the first selected node only; the setters write to every node.
                return Nodes[0] as MarkerNode;
            }
            
            [System.ComponentModel.Category("Marker"), System.ComponentModel.DisplayName("Cap size")]
            public double CapSize
            {
                get => GetMarkerNode().CapSize;
                set
                {
                    // The snapshot is taken before any node changes, so one undo step restores all
                    // of them.
                    StoreSnapshots();
                    foreach (DependantNode node in Nodes)
                    {
                        ((MarkerNode) node).CapSize = value;
                    }
                }
            }

            [System.ComponentModel.Category("Marker"), System.ComponentModel.DisplayName("Offset")]
            public double Offset
            {
                get => GetMarkerNode().BaselineOffset;
                set
                {
                    { StoreSnapshots(); }
                    foreach (DependantNode node in Nodes)
                    {
                        ((MarkerNode)node).BaselineOffset = value;
                    }
                }
            }

            [System.ComponentModel.Category("Marker"), System.ComponentModel.DisplayName("Height")]
            public double Height
            {
                get => GetMarkerNode().MarkerHeight;
                set
                {
                    StoreSnapshots();
                    foreach (DependantNode node in Nodes)
                    {
                        ((MarkerNode)node).MarkerHeight = value;
                    }
                }
            }
            
            [System.ComponentModel.Category("Marker"), System.ComponentModel.DisplayName("Shape")]
            public ShapeType Shape
            {
                get => GetMarkerNode().Shape;
                set
                {
                    StoreSnapshots();
                    foreach (DependantNode node in Nodes)
                    {
                        ((MarkerNode)node).Shape = value;
                    }
                }
            }

            /// <summary>
            /// Flipping toggles only the offset side; the cap flip is left as it is.
            /// </summary>
            public override void Flip()
            {
                StoreSnapshots();
                foreach (DependantNode node in Nodes)
                {
                    MarkerNode marker = (MarkerNode) node;
                    marker.OffsetFlip = !marker.OffsetFlip;
                }
            }
        }
        public class GeometryData
        {
            private Guid m_id = Guid.Empty;
            /// <summary>
            /// True while the id was generated here; set false only when an id is assigned from
            /// outside.
            /// </summary>
            public bool IsVolatile { get; private set; } = true;

            public Guid Id
            {
                get
                {
                    // The id is created on first read, so each instance with no id gets its own
                    // fresh one.
                    if (m_id == Guid.Empty)
                    {
                        m_id = Guid.NewGuid();
                        IsVolatile = true;
                    }
                    return m_id;
                }
                set
                {
                    m_id = value;
                    IsVolatile = false;
                }
            }
            
            public double StartParam;
            public double EndParam;

            public double MarkerHeight;
            public double BaselineOffset;
            public bool OffsetFlip;
            public bool CapFlip;
            public double CapSize;
            public MarkerNode.ShapeType Shape;

            public GeometryData() {}
            public GeometryData(Guid id)
            {
                Id = id; //This marker is tied to an existing marker
            }

            public GeometryData(MarkerNode node)
            {
                StartParam = node.StartParam;
                EndParam = node.EndParam;
                MarkerHeight = node.MarkerHeight;
                BaselineOffset = node.BaselineOffset;
                OffsetFlip = node.OffsetFlip;
                CapFlip = node.CapFlip;
                CapSize = node.CapSize;
                Shape = node.Shape;
                // Going through the setter makes the data non-volatile even if the node's RhinoId
                // is empty.
                Id = node.RhinoId;
            }

            public GeometryData(GeometryData other)
            {
                StartParam = other.StartParam;
                EndParam = other.EndParam;
                MarkerHeight = other.MarkerHeight;
                BaselineOffset = other.BaselineOffset;
                OffsetFlip = other.OffsetFlip;
                CapFlip = other.CapFlip;
                CapSize = other.CapSize;
                Shape = other.Shape;
                
                // The setter clears IsVolatile, so it is set back to true after a new id is given.
                Id = Guid.NewGuid(); //Must differ form the original one
                IsVolatile = true;
            }
            
            public bool ComputeMidParam(Curve baseCurve, out double midParam, out Point3d midPnt)
            {
                // The middle is taken along the length, not by parameter, e.g. start at 10 and
                // span 6 give 13; this assumes start is before end.
                double midParamLength = baseCurve.GetLength(new Interval(baseCurve.Domain.Min, StartParam)) + baseCurve.GetLength(new Interval(StartParam, EndParam)) * 0.5;
                midPnt = baseCurve.PointAtLength(midParamLength);
                if (!baseCurve.ClosestPoint(midPnt, out midParam))
                {
                    return false;
                }
                return true;
            }
        }
    }
}
