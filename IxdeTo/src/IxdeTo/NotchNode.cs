/*
 * Builds and maintains notch curves on pattern curves: a notch sits either at an arc-length
 * distance along its parent curve or where a second, intersecting curve crosses it. EvaluateNode
 * fetches the parent's cached curve for a graded size, and CreateNotchGeometry picks the distance
 * or intersection path. Both paths end in CreateGeometry, or a mirror-specific variant, which
 * shapes a V, U, square or arc outline and may fillet its corners; the result is then written into
 * the Rhino document. Width, height and smoothing radius combine a base value with per-size
 * increments, and a position cache keeps distance notches placed across sizes. Write and Read
 * persist all settings in one fixed order, and the replacement and swap methods keep the notch
 * attached when its parent or intersecting curve changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using netDxf;
using netDxf.Entities;
using netDxf.Collections;
using netDxf.Tables;
using netDxf.Header;
using netDxf.Blocks;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Geometry.Intersect;

namespace IxdeTo
{
    /// <summary>
    /// Dependant node whose geometry comes from a parent curve and, for intersection notches, also
    /// from a second ancestor curve held in m_intersectingObject.
    /// </summary>
    public class NotchNode : DependantNode
    {
        /// <summary>
        /// How the notch position is defined. Write stores the member name, not its number, so
        /// renaming a member changes what Read can parse.
        /// </summary>
        public enum Sort
        {
            Distance=1,
            Intersection=2
        };
        /// <summary>
        /// Outline drawn by CreateGeometry and CreateGeometrySymmetric. Arc1 and Arc2 both produce
        /// the same interpolated three-point curve. It is persisted by name, like Sort.
        /// </summary>
        public enum ShapeType
        {
            V=1,
            U=2,
            Square=3,
            Arc1=4,
            Arc2=5
        };
        /// <summary>
        /// Tolerance shared by the intersection searches, endpoint comparisons and curve joins in
        /// this class.
        /// </summary>
        const double NotchTolerance = 0.01;

        /// <summary>
        /// Full notch width measured along the base curve; CreateGeometry places each base point
        /// half of it away from the notch centre.
        /// </summary>
        private double m_width = 2;
        /// <summary>
        /// Per-graded-size amounts added to m_width. The empty size string stands for the base size
        /// and is never looked up here.
        /// </summary>
        private Dictionary<string, double> m_widthIncrement = new Dictionary<string, double>();
        public double Width
        {
            get { return m_width; }
            // Positive values are stored as given and zero becomes 0.01. Negative values leave the
            // width unchanged.
            set
            {
                if(value > 0)
                    m_width = value;
                else if(value == 0)
                    m_width = 0.01;
            }
        }

        /// <summary>
        /// Returns the width increment for a graded size, or 0 both for the base size and for a
        /// size with no stored increment.
        /// </summary>
        public double GetWidthIncrement(string gradedSize)
        {
            if (gradedSize == String.Empty)
            {
                return 0; // base size
            }
            double val;
            if (m_widthIncrement.TryGetValue(gradedSize, out val))
            {
                return val;
            }
            return 0;
        }

        /// <summary>
        /// Stores or overwrites the increment for one size. A null or empty size clears every width
        /// increment instead of setting a base-size value.
        /// </summary>
        public void SetWidthIncrement(double increment, string targetSize)
        {
            if (String.IsNullOrEmpty(targetSize))
            {
                m_widthIncrement.Clear();
                return;
            }
            m_widthIncrement[targetSize] = increment;
        }

        /// <summary>
        /// Notch depth from the base curve to the tip; together with Flip it decides which side of
        /// the curve the tip lies on.
        /// </summary>
        private double m_height = 2;
        private Dictionary<string, double> m_heightIncrement = new Dictionary<string, double>();
        public double Height
        {
            get { return m_height; }
            // Any value that is not positive is stored negated and toggles Flip. Assigning -3 to a
            // notch with Flip false therefore leaves Height at 3 and Flip true.
            set
            {
                if (value > 0)
                    m_height = value;
                else
                {
                    // height always stay positive
                    m_height = -value;
                    // but sign is used to flip the notch and make it operate on the back of the curve
                    Flip = !Flip;
                }
            }
        }

        /// <summary>
        /// Same lookup as GetWidthIncrement, over the height increments.
        /// </summary>
        public double GetHeightIncrement(string gradedSize)
        {
            if (gradedSize == String.Empty)
            {
                return 0; // base size
            }
            double val;
            if (m_heightIncrement.TryGetValue(gradedSize, out val))
            {
                return val;
            }
            return 0;
        }

        /// <summary>
        /// Same rule as SetWidthIncrement: a null or empty size wipes all height increments.
        /// </summary>
        public void SetHeightIncrement(double increment, string targetSize)
        {
            if (String.IsNullOrEmpty(targetSize))
            {
                m_heightIncrement.Clear();
                return;
            }
            m_heightIncrement[targetSize] = increment;
        }

        /// <summary>
        /// Radius of the fillets that join the notch to the base curve; zero means no fillet is
        /// made.
        /// </summary>
        private double m_smoothRadius;
        private Dictionary<string, double> m_radiusIncrement = new Dictionary<string, double>();
        public double SmoothRadius
        {
            get { return m_smoothRadius; }
            // A negative value is stored by its magnitude and, unlike Height, leaves Flip alone.
            set
            {
                if (value > 0)
                    m_smoothRadius = value;
                else
                {
                    // radius always stay positive
                    m_smoothRadius = -value;
                }
            }
        }

        /// <summary>
        /// Returns the smoothing radius increment for a graded size, or 0 for the base size or an
        /// unknown size.
        /// </summary>
        public double GetSmoothRadiusIncrement(string gradedSize)
        {
            if (gradedSize == String.Empty)
            {
                return 0; // base size
            }
            double val;
            if (m_radiusIncrement.TryGetValue(gradedSize, out val))
            {
                return val;
            }
            return 0;
        }

        /// <summary>
        /// Clears all radius increments on a null or empty size; otherwise sets the increment for
        /// targetSize.
        /// </summary>
        public void SetRadiusIncrement(double increment, string targetSize)
        {
            if (String.IsNullOrEmpty(targetSize))
            {
                m_radiusIncrement.Clear();
                return;
            }
            m_radiusIncrement[targetSize] = increment;
        }

        /// <summary>
        /// Chooses the side the notch points to. CreateGeometry turns the tangent a quarter turn
        /// when this is false and three quarters when it is true.
        /// </summary>
        public bool Flip { get; set; }

        /// <summary>
        /// Arc-length position of a distance notch. Setting it discards the position cache, so
        /// graded sizes are recomputed from the new value.
        /// </summary>
        public double ActualDistance
        {
            get { return m_actualDistance; }
            set { m_actualDistance = value; m_cache = new NodePositionCache(false); }
        }

        /// <summary>
        /// When false, ActualDistance is measured back from the curve end; the base-size path of
        /// CreateDistanceBasedGeometry turns it into a distance from the start.
        /// </summary>
        public bool DistanceFromStart { get; set; } = true;

        /// <summary>
        /// Parameter hint used to pick one crossing when the intersecting curve crosses the base
        /// curve more than once.
        /// </summary>
        public double IntersectionHint { get; set; }

        public ShapeType Shape { get; set; } = ShapeType.V;

        /// <summary>
        /// When true, an intersection notch does not take its tip from the intersecting curve and
        /// instead points perpendicular to the base curve.
        /// </summary>
        public bool IsNormal { get; set; }

        /// <summary>
        /// Alternating marker used by the property grid Flip, so that intersection notches toggle
        /// Flip only on every second swap.
        /// </summary>
        public bool RequireFlip {get;set;}


        /// <summary>
        /// Parameterless construction with no document and the distance kind.
        /// </summary>
        public NotchNode() : this(null, Sort.Distance)
        {
        }

        /// <summary>
        /// Holds notch positions per size relative to the base curve. It is replaced by a fresh
        /// instance whenever ActualDistance changes or an undo happens.
        /// </summary>
        NodePositionCache m_cache = new NodePositionCache(false);
        double m_actualDistance = 1;

        /// <summary>
        /// Reference to the second curve of an intersection notch. Read sets it to Guid.Empty for
        /// distance notches.
        /// </summary>
        AncestorRef m_intersectingObject = new AncestorRef(Guid.Empty, null);
        public Guid IntersectingObject
        {
            get { return m_intersectingObject.Get(); }
            set
            {
                // When FindDescendant returns a node for the id, the change is refused with an
                // error and the old reference stays. Otherwise the id passes through
                // MultiObjectNode.Filter, which may return a different id together with the index
                // of the curve inside a multi object.
                if (FindDescendant(value) == null)
                {
                    Guid actualIntersectingObject = MultiObjectNode.Filter(GetDoc(), value, out int actualMultiIndex);
                    m_intersectingObject.Set(actualIntersectingObject, this);
                    m_intersectionMultiIndex = actualMultiIndex;
                }
                else
                    Logger.Error("Intersecting object is dependant of this notch!");
            }
        }


        /// <summary>
        /// Only this constructor sets Kind. Create is the path that also attaches the notch to a
        /// parent.
        /// </summary>
        internal NotchNode(RhinoDoc doc, Sort notchSort)
            : base(doc)
        {
            Kind = notchSort;
        }
        /// <summary>
        /// Builds a notch in the parent's document and attaches it as a child of that parent.
        /// </summary>
        public static NotchNode Create(PatternNode parent, Sort notchSort)
        {
            NotchNode node = new NotchNode(parent.GetDoc(), notchSort);
            parent.AddChild(node);
            return node;
        }
        public Sort Kind { get; set; }

        /// <summary>
        /// Serializes in a fixed order that Read mirrors: common fields first, then either the
        /// intersection id and hint or the distance settings depending on Kind, then the later
        /// fields, and finally the three increment tables as key and value arrays. A Dictionary's
        /// Keys and Values enumerate in matching order, which lets Read pair them by index.
        /// </summary>
        protected internal override void Write(IOutputArchive archive, uint version)
        {
            base.Write(archive, version);
            archive.WriteString(Kind.ToString());
            archive.WriteString(Shape.ToString());
            archive.WriteBool(Flip);
            archive.WriteDouble(m_width);
            archive.WriteDouble(m_height);
            if (Kind == Sort.Intersection)
            {
                archive.WriteGuid(m_intersectingObject.Get());
                archive.WriteDouble(IntersectionHint);
            }
            else
            {
                archive.WriteBool(DistanceFromStart);
                archive.WriteDouble(m_actualDistance);
            }
            archive.WriteBool(IsNormal);
            archive.WriteDouble(m_smoothRadius);
            archive.WriteInt(m_intersectionMultiIndex);

            archive.WriteStringArray(m_radiusIncrement.Keys);
            archive.WriteDoubleArray(m_radiusIncrement.Values);
            archive.WriteStringArray(m_widthIncrement.Keys);
            archive.WriteDoubleArray(m_widthIncrement.Values);
            archive.WriteStringArray(m_heightIncrement.Keys);
            archive.WriteDoubleArray(m_heightIncrement.Values);
        }

        /// <summary>
        /// Reads fields in the order Write produced them. Fields that are absent from archives
        /// older than the version that added them are skipped, so such fields keep their current
        /// values.
        /// </summary>
        protected internal override void Read(IInputArchive archive, uint version)
        {
            base.Read(archive, version);
            Sort kind = Sort.Distance;
            Enum.TryParse(archive.ReadString(), out kind);
            ShapeType shape = ShapeType.V;
            Enum.TryParse(archive.ReadString(), out shape);
            // Kind is assigned before the branch below, so the branch matches the layout Write
            // used for this notch.
            Kind = kind;
            Shape = shape;
            Flip = archive.ReadBool();
            Width = archive.ReadDouble();
            Height = archive.ReadDouble();
            if (Kind == Sort.Intersection)
            {
                m_intersectingObject.Set(archive.ReadGuid(), this);
                IntersectionHint = archive.ReadDouble();
            }
            else
            {
                // Distance notches drop any intersecting reference.
                m_intersectingObject.Set(Guid.Empty, this);
                DistanceFromStart = archive.ReadBool();
                // Assigning through the property also resets the position cache.
                ActualDistance = archive.ReadDouble();
            }

            if (version >= Persistency.Version2018R2)
            {
                IsNormal = archive.ReadBool();
            }
            if (version >= Persistency.Version2019R0)
            {
                SmoothRadius = archive.ReadDouble();
            }
            if (version >= Persistency.Version2025R0)
            {
                m_intersectionMultiIndex = archive.ReadInt();
            }
            if (version >= Persistency.Version2026R0)
            {
                // Each table is cleared first so entries present before Read do not mix with the
                // stored ones; keys and values are then paired by index.
                m_radiusIncrement.Clear();
                string[] keys = archive.ReadStringArray();
                double[] values = archive.ReadDoubleArray();
                for (int i = 0; i < keys.Length; i++)
                {
                    m_radiusIncrement.Add(keys[i], values[i]);
                }
                m_widthIncrement.Clear();
                keys = archive.ReadStringArray();
                values = archive.ReadDoubleArray();
                for (int i = 0; i < keys.Length; i++)
                {
                    m_widthIncrement.Add(keys[i], values[i]);
                }
                m_heightIncrement.Clear();
                keys = archive.ReadStringArray();
                values = archive.ReadDoubleArray();
                for (int i = 0; i < keys.Length; i++)
                {
                    m_heightIncrement.Add(keys[i], values[i]);
                }
            }

        }

        /// <summary>
        /// An undo can restore older settings, so cached positions are dropped and rebuilt on the
        /// next evaluation.
        /// </summary>
        protected override void OnUndo()
        {
            m_cache = new NodePositionCache(false);
        }
        /// <summary>
        /// Turns a stored distance into a distance from the curve start, then builds the notch with
        /// size-adjusted dimensions. For the base size an end-measured distance is mirrored and the
        /// result is clamped to the curve: with length 100 and distance 30 from the end, the result
        /// is 70. For graded sizes the cached value is taken as a fraction of the length, so 0.25
        /// on a curve of length 80 gives 20.
        /// </summary>
        public Curve CreateDistanceBasedGeometry(Curve target, bool start, double distance, bool flip, string size = "")
        {
            double length = target.GetLength();

            // distance has to be in "true" and "fixed" unit:
            // start:     measured from start point to middle of notch
            // end:       measured from middle of notch to end point
            // fixed:     independed on curve lenght (basically the notch "sticks" on the curve)

            if (String.IsNullOrEmpty(size)) // base size
            {           // first bring out the fix distance
                if (!start)
                {
                    distance = length - distance;
                    if (distance < 0)
                        distance = 0;
                }
                else if (distance > length)
                    distance = length;
            }
            else
            {   // extract "fixed" distance
                double cachedParam;
                m_cache.RetrieveCorrectParam(target, size, out cachedParam);
                distance = cachedParam * length;
            }
            // actualy, "true" distance is now stored in "distance" variable.
            // distance is actual distance from the start of the curve to the center of the notch
            // We need to convert it to curve parameter.
            NotchNode.GeometryData data = new GeometryData(this);
            data.Flip = flip;
            // Each dimension is the base value plus the size increment. A width of 2 with a 0.5
            // increment for the size gives 2.5; for the base size the increments are 0.
            data.SmoothRadius = m_smoothRadius + GetSmoothRadiusIncrement(size);
            data.Width = m_width + GetWidthIncrement(size);
            data.Height = m_height + GetHeightIncrement(size);
            return CreateDistanceBasedGeometry(target, data, start, distance);
        }

        /// <summary>
        /// Maps an arc length measured from the curve start to a curve parameter and builds the
        /// notch there. When LengthParameter fails, a warning is logged and the parameter it
        /// produced is still used.
        /// </summary>
        public static Curve CreateDistanceBasedGeometry(Curve target, NotchNode.GeometryData data, bool start, double distance)
        {
            double length = target.GetLength();
            Interval domain = target.Domain;
            double param = start ? domain.Max : domain.Min;
            if (!target.LengthParameter(distance, out param))
            {
                Logger.Warning("In distance based notch, cannot remap distance to curve parameter");
            }
            return CreateGeometry(target, param, data);
        }


        /// <summary>
        /// Finds the crossing of other and target nearest isectHint. If there is none, both curves
        /// are extended through GeometryUtility.ExtendToReach; any extended versions replace the
        /// originals, and the search is retried once. A second miss prints a message and returns
        /// null.
        /// </summary>
        public Curve CreateIntersectionBasedGeometry(Curve target, Curve other, double isectHint, bool flip, string size = "")
        {
            var isect = FastIntersection.GetClosestIntersection(other, target, isectHint, NotchTolerance);
            if (isect == null)
            {
                GeometryUtility.ExtendToReach(this, target, ParentObjectId, other, IntersectingObject, size);
                Curve targetExtended = this.GetExtendedCurve(ParentObjectId, size);
                Curve otherExtended = this.GetExtendedCurve(IntersectingObject, size);
                if (targetExtended != null)
                    target = targetExtended;
                if (otherExtended != null)
                    other = otherExtended;
                isect = FastIntersection.GetClosestIntersection(other, target, isectHint, NotchTolerance);
                if (isect == null)
                {
                    RhinoApp.WriteLine(I18n.Tr("Notch intersection not found"));
                    return null;
                }

            }
            NotchNode.GeometryData data = new GeometryData(this);
            data.Flip = flip;
            data.SmoothRadius = m_smoothRadius + GetSmoothRadiusIncrement(size);
            data.Width = m_width + GetWidthIncrement(size);
            data.Height = m_height + GetHeightIncrement(size);
            return CreateIntersectionBasedGeometry(target, other, data, ParentIsMirror(), isect);
        }

        /// <summary>
        /// Value snapshot of the settings the static geometry builders need, so they can run
        /// without a node. Callers overwrite Width, Height, SmoothRadius and Flip with
        /// size-adjusted values after construction.
        /// </summary>
        public struct GeometryData
        {
            public ShapeType Shape;
            public double Width;
            public double Height;
            public bool Flip;
            public double IsectHint;
            public double SmoothRadius;
            public bool IsNormal;
            public GeometryData(NotchNode node)
            {
                Shape = node.Shape;
                Width = node.Width;
                Height = node.Height;
                Flip = node.Flip;
                IsectHint = node.IntersectionHint;
                SmoothRadius = node.SmoothRadius;
                IsNormal = node.IsNormal;
            }
        }

        /// <summary>
        /// Derives the notch tip from the intersecting curve by walking Height back along other
        /// from the crossing, or forward when Flip is set, so the tip follows other's direction.
        /// ParameterA is read on other and ParameterB on target. A crossing 40 units along other
        /// with Height 2 gives a tip 38 along it, or 42 when flipped. The result is clamped to the
        /// length of other.
        /// </summary>
        public static Curve CreateIntersectionBasedGeometry(Curve target, Curve other, NotchNode.GeometryData data, bool parentIsMirror, IntersectionEvent isect = null)
        {
            if (isect == null)
            {
                isect = FastIntersection.GetClosestIntersection(other, target, data.IsectHint, NotchTolerance);
                if (isect == null)
                {
                    return null; // no intersection found
                }
            }
            // all right, we have intersection!
            // from it need to calculate "distanced based notch" parameters.
            double length = other.GetLength();
            double paramDistance = other.GetLength(new Interval(other.Domain.Min, isect.ParameterA));
            if (!data.Flip)
                paramDistance -= data.Height;
            else
                paramDistance += data.Height;
            // A crossing at the very start of other pins the tip distance to 0, the same as the
            // clamp for negative values.
            if (paramDistance < 0 || RhinoMath.EpsilonEquals(other.Domain.Min, isect.ParameterA, NotchTolerance))
                paramDistance = 0;
            if (paramDistance > length)
                paramDistance = length;
            // flip parameter should be re-computed due to semantic shift for multi curve case
            // this also handles the open curve case to make the tip on the side as much as possible
            Point3d? tipPoint = null;
            Point3d paramPoint = other.PointAtLength(paramDistance);
            // When IsNormal is set, or the walked point lands on an end of other, the tip is left
            // for CreateGeometry to place perpendicular to target. Flip is then reversed if the
            // walked point lies farther than the tolerance from the crossing and on the opposite
            // side of the default offset, that is when the dot product is negative.
            if (data.IsNormal || other.PointAtStart.EpsilonEquals(paramPoint, NotchTolerance)
                || other.PointAtEnd.EpsilonEquals(paramPoint, NotchTolerance))
            {
                // also, in some cases, we'd rather force the orientation according to the relative scale of the notch
                tipPoint = null;
                Vector3d newDir = paramPoint - target.PointAt(isect.ParameterB);
                Vector3d defaultOffsetDir = MathHelper.GetOffsetVector(target, isect.ParameterB, data.Flip);
                if (newDir.Length > NotchTolerance && Vector3d.Multiply(newDir, defaultOffsetDir) < 0)
                    data.Flip = !data.Flip; // reverse the notch direction
            }
            else
            {
                // For a mirrored parent the symmetric builder returns directly; otherwise the
                // walked point becomes the tip.
                if (parentIsMirror)
                {   // if base curve is a full mirror, the base curve offset must not become parallel to the mirror line
                    // otherwise it will intersect the end of the mirror and the survey notch will do nothing.
                    return CreateGeometrySymmetric(other, target, isect, data);
                }
                else
                    tipPoint = paramPoint;
            }
            return CreateGeometry(target, isect.ParameterB, data, tipPoint);
        }

        /// <summary>
        /// True only when the parent node is a MirrorNode whose mirror line is this notch's
        /// intersecting object. Any other parent, or a mirror with a different line, gives false.
        /// </summary>
        public bool ParentIsMirror()
        {
            var node = NodeRegistry.Get(GetDoc(), ParentObjectId);
            if (node is MirrorNode mirror)
            {
                // extra check to ignore the case when the notch belongs to the full mirror from the parallel mirror node
                if (mirror.MirrorLine == m_intersectingObject.Get())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the notch aligned with other rather than target. The base points sit half the
        /// width either side of the crossing, along other's in-plane normal. The tip lies Height
        /// along other's tangent: forward when flipped, backward otherwise. The raw outline is then
        /// cut or stretched to meet target and, when the radius is not zero, filleted using its
        /// endpoints projected onto target.
        /// </summary>
        static Curve CreateGeometrySymmetric(Curve other, Curve target, IntersectionEvent isect, NotchNode.GeometryData data)
        {
            Vector3d dir = other.TangentAt(isect.ParameterA);
            dir.Unitize();

            Vector3d tangentDir = target.TangentAt(isect.ParameterB);
            tangentDir.Unitize();

            double width = data.Width * 0.5;
            Vector3d unitNormal = new Vector3d(dir);
            // A quarter turn about the Z axis, or three quarters when flipped, turns the unit
            // tangent into an in-plane normal.
            unitNormal.Rotate(data.Flip ? (Math.PI * 1.5) : (Math.PI * 0.5), Vector3d.ZAxis);

            Point3d isPoint0 = other.PointAt(isect.ParameterA);
            Point3d normal0 = isPoint0 - unitNormal * width;
            Point3d normal1 = isPoint0 + unitNormal * width;

            Point3d tip = isPoint0 + data.Height * (data.Flip ? dir : -dir);
            Point3d tipHalf0 = tip - unitNormal * width;
            Point3d tipHalf1 = tip + unitNormal * width;

            Curve crv = null;
            switch (data.Shape)
            {
                case ShapeType.V:
                    crv = new PolylineCurve(new List<Point3d> { normal0, tip, normal1 });
                    break;
                case ShapeType.U:
                    crv = Curve.CreateControlPointCurve(new List<Point3d> { normal0, tipHalf0, tip, tipHalf1, normal1 });
                    break;
                case ShapeType.Square:
                    crv = new PolylineCurve(new List<Point3d> { normal0, tipHalf0, tipHalf1, normal1 });
                    break;
                case ShapeType.Arc1:
                case ShapeType.Arc2:
                    crv = MathHelper.CreateInterpolatedCurve(new List<Point3d> { normal0, tip, normal1 });
                    break;
            }
            if (crv != null)
            {
                crv = ExtendAndTrimNotchGeometry(crv, target);
            }
            // The fillet step needs points on target, so each outline endpoint is replaced by its
            // closest point on target when one is found.
            if (data.SmoothRadius != 0.0)
            {
                Point3d p0 = crv.PointAtStart;
                Point3d p1 = crv.PointAtEnd;
                if (target.ClosestPoint(p0, out double t))
                    p0 = target.PointAt(t);
                if (target.ClosestPoint(p1, out t))
                    p1 = target.PointAt(t);
                crv = CreateFilletedNotch(target, crv, p0, p1, data.SmoothRadius);
            }
            return crv;
        }
        /// <summary>
        /// Fits the notch outline to otherCurve. At each crossing that still lies inside the
        /// shrinking curve, the longer of the two pieces is kept, and extendStart records which end
        /// remains free. When there is no crossing or fewer than two, the free end is extended as a
        /// straight line to reach otherCurve; both ends are extended when nothing was trimmed. The
        /// extension is kept only when Extend returns a curve.
        /// </summary>
        static Curve ExtendAndTrimNotchGeometry(Curve notchCurve, Curve otherCurve)
        {
            Curve crv = notchCurve;
            bool isect = FastIntersection.CurveCurve(crv, otherCurve, NotchTolerance, NotchTolerance, out CurveIntersections events);
            bool? extendStart = null;
            if (isect)
            {
                for (int i = 0; i < events.Count; i++)
                {
                    // A crossing on a part already trimmed away is skipped.
                    if (!crv.Domain.IncludesParameter(events[i].ParameterA))
                        continue;
                    Interval iA = new Interval(crv.Domain.Min, events[i].ParameterA);
                    Interval iB = new Interval(events[i].ParameterA, crv.Domain.Max);

                    // Keeping iA puts the crossing at the new end, so only the start stays free
                    // (extendStart false). Keeping iB puts the crossing at the new start, so the
                    // end is extended instead.
                    if (crv.GetLength(iA) > crv.GetLength(iB))
                    {
                        crv = crv.Trim(iA);
                        extendStart = false;
                    }
                    else
                    {
                        crv = crv.Trim(iB);
                        extendStart = true;
                    }
                }
            }
            if (!isect || events.Count < 2)
            {
                Curve tryExtend = null;
                if (extendStart.HasValue)
                    tryExtend = crv.Extend(extendStart.Value ? CurveEnd.End : CurveEnd.Start, CurveExtensionStyle.Line, new List<Curve> { otherCurve });
                else
                    tryExtend = crv.Extend(CurveEnd.Both, CurveExtensionStyle.Line, new List<Curve> { otherCurve });
                if (tryExtend != null)
                    crv = tryExtend;
            }
            return crv;
        }


        /// <summary>
        /// Arc length from the curve start to the point of the curve closest to pnt, or from that
        /// point to the curve end; 0 when no closest point is found.
        /// </summary>
        public static double GetActualDistance(Curve targetCurve, Point3d pnt, bool fromStart)
        {
            if (targetCurve.ClosestPoint(pnt, out double t))
            {
                return GetActualDistance(targetCurve, t, fromStart);
            }
            return 0;
        }

        /// <summary>
        /// Length of the span from the domain start to t when fromStart is true, else from t to the
        /// domain end. A point 20 along a curve of length 50 gives 20 or 30.
        /// </summary>
        public static double GetActualDistance(Curve targetCurve, double t, bool fromStart = true)
        {
            Interval domain = targetCurve.Domain;
            if (fromStart)
                domain.T1 = t;
            else
                domain.T0 = t;
            return targetCurve.GetLength(domain);
        }
        /// <summary>
        /// Refreshes cached positions only for the base size; graded sizes only read the cache.
        /// </summary>
        internal void UpdateCachedDistance(Curve targetCurve, string size = "")
        {
            if (String.IsNullOrEmpty(size))
            {
                m_cache.CachePosition(m_actualDistance, targetCurve, size, DistanceFromStart);
            }
        }


        /// <summary>
        /// Entry point for geometry of either kind. Distance notches start from ActualDistance but
        /// switch to the cached value for the size when the cache yields one. Intersection notches
        /// are built only while the intersecting node is still registered; otherwise null is
        /// returned, as for any failure.
        /// </summary>
        public Curve CreateNotchGeometry(Curve targetCurve, string targetSize = "")
        {
            Curve nuGeo = null;
            if (Kind == Sort.Distance)
            {
                double targetPos = ActualDistance;
                if(m_cache.RetrieveCorrectParam(targetCurve, targetSize, out double cachedParam))
                {
                    targetPos = cachedParam;
                }
                nuGeo = CreateDistanceBasedGeometry(targetCurve, DistanceFromStart, targetPos, Flip, targetSize);
            }
            else if(NodeRegistry.Get(DocId, m_intersectingObject.Get()) != null)
            {
                Curve other = GetIntersectingCurve(targetSize, false);
                nuGeo = CreateIntersectionBasedGeometry(targetCurve, other, IntersectionHint, Flip, targetSize);
            }
            return nuGeo;
        }

        /// <summary>
        /// Core outline builder. The base points lie half the width either side of parameter t,
        /// measured along target. On an open curve, a side that would run past an end falls back to
        /// the flat tangent line at t. On a closed curve it wraps around: length 100, centre 1 and
        /// width 4 put the first point at 99. The tip lies Height along the in-plane turned tangent
        /// unless tipPoint is given. tipHalf0 and tipHalf1 sit half a width either side of the tip,
        /// along the tangent.
        /// </summary>
        internal static Curve CreateGeometry(Curve target, double t, NotchNode.GeometryData data, Point3d? tipPoint = null)
        {
            double width = data.Width * 0.5;
            Vector3d tangentDir = target.TangentAt(t);
            Point3d isPoint0 = target.PointAt(t);
            // Dropping Z keeps the tangent in the XY plane, so the rotation about the Z axis gives
            // an in-plane offset.
            tangentDir.Z = 0;

            Point3d normal0 = Point3d.Unset;
            Point3d normal1 = Point3d.Unset;

            double dStart = target.GetLength(new Interval(target.Domain[0], t));
            double dEnd = target.GetLength();
            if (dStart - width < 0 && !target.IsClosed)
            {
                normal0 = isPoint0 - tangentDir * width;
            }
            if ((dStart + width) > dEnd && !target.IsClosed)
            {
                normal1 = isPoint0 + tangentDir * width;
            }
            if (normal0 == Point3d.Unset)
            {
                double d = dStart - width;
                if (target.IsClosed && d < 0)
                    d = dEnd + d;
                normal0 = target.PointAtLength(d);
            }
            if (normal1 == Point3d.Unset)
            {
                double d = dStart + width;
                if (target.IsClosed && d > dEnd)
                    d = d - dEnd;
                normal1 = target.PointAtLength(d);
            }
            Vector3d notchOffsetVec = tangentDir;
            tangentDir.Rotate(data.Flip ? (Math.PI * 1.5) : (Math.PI * 0.5), Vector3d.ZAxis);
            Point3d tip = tipPoint != null ? tipPoint.Value : isPoint0 + data.Height * tangentDir;
            Point3d tipHalf0 = tip - notchOffsetVec * width;
            Point3d tipHalf1 = tip + notchOffsetVec * width;
            Curve crv = null;
            // V joins base, tip and base with straight segments. U is a control-point curve over
            // five points. Square is a four-point polyline. Both arc kinds interpolate base, tip
            // and base.
            switch (data.Shape)
            {
                case ShapeType.V:
                    crv = new PolylineCurve(new List<Point3d> { normal0, tip, normal1 });
                    break;
                case ShapeType.U:
                    crv = Curve.CreateControlPointCurve(new List<Point3d> { normal0, tipHalf0, tip, tipHalf1, normal1 });
                    break;
                case ShapeType.Square:
                    crv = new PolylineCurve(new List<Point3d> { normal0, tipHalf0, tipHalf1, normal1 });
                    break;
                case ShapeType.Arc1:
                case ShapeType.Arc2:
                    crv = MathHelper.CreateInterpolatedCurve(new List<Point3d>{normal0, tip, normal1});
                    break;
            }
            // A zero radius leaves sharp corners. The fillet step starts from the base points,
            // which lie on target except in the tangent-line fallback.
            if (data.SmoothRadius != 0.0)
            {
                crv = CreateFilletedNotch(target, crv, normal0, normal1, data.SmoothRadius);
            }
            return crv;
        }

        /// <summary>
        /// Rounds both corners where the notch meets target. The base points are located on target
        /// within 0.1. The parameter span between them, t1 - t0, sets pick points that far beyond
        /// each base point: t0 10 and t1 12 give picks at 8 and 14, clamped to the domain. For each
        /// side a fillet arc must cross the notch exactly once; the notch is trimmed there and
        /// joined with the arc into a single curve. Any failed step returns the notch as it stands,
        /// so the first corner may be rounded and the second not.
        /// </summary>
        static Curve CreateFilletedNotch(Curve target, Curve nuGeo, Point3d onCurve0, Point3d onCurve1, double radius)
        {
            double t0, t1;
            bool res = target.ClosestPoint(onCurve0, out t0, 0.1);
            if (!res)
                return nuGeo;
            res = target.ClosestPoint(onCurve1, out t1, 0.1);
            if (!res)
                return nuGeo;

            // cut the notch into two parts at the base curve

            double tLength = t1 - t0;
            double tR0 = t0 - tLength;
            double tR1 = t1 + tLength;
            tR0 = Math.Max(tR0, target.Domain.T0);
            // first, generate the small fillet arc and its intersection with the notch curve
            ArcCurve ac0 = new ArcCurve(Curve.CreateFillet(target, nuGeo, radius, tR0, nuGeo.Domain.T0));
            CurveIntersections ci = Intersection.CurveCurve(nuGeo, ac0, NotchTolerance, NotchTolerance);
            if (ci == null || ci.Count != 1)
            {
                Logger.Error("Fillet on notch doesn't intersect");
                return nuGeo;
            }

            // cut the rest of the notch geo
            Curve tmpCrv0 = nuGeo.Trim(ci[0].ParameterA, nuGeo.Domain.T1);
            if (tmpCrv0 == null)
                return nuGeo;

            // join back fillet and notch
            var mainQuad = GeometryUtility.JoinCurves(new List<Curve>{ac0, tmpCrv0}, NotchTolerance);
            if (mainQuad == null || mainQuad.Length != 1)
                return nuGeo;
            nuGeo = mainQuad[0];

            // now redo the same for the other side of the notch:

            tR1 = Math.Min(tR1, target.Domain.T1);
            // Uses the joined curve's domain end, since nuGeo now already includes the first
            // fillet.
            ArcCurve ac1 = new ArcCurve(Curve.CreateFillet(target, nuGeo, radius, tR1, nuGeo.Domain.T1));
            ci = Intersection.CurveCurve(nuGeo, ac1, NotchTolerance, NotchTolerance);
            if (ci == null || ci.Count != 1)
            {
                Logger.Error("Fillet on notch doesn't intersect");
                return nuGeo;
            }

            // cut the rest of the notch geo
            Curve tmpCrv1 = nuGeo.Trim(nuGeo.Domain.T0, ci[0].ParameterA);
            if (tmpCrv1 == null)
                return nuGeo;

            // join back fillet and notch
            mainQuad = GeometryUtility.JoinCurves(new List<Curve> { tmpCrv1, ac1 }, NotchTolerance);
            if (mainQuad == null || mainQuad.Length != 1)
                return nuGeo;
            return mainQuad[0];
        }

        /// <summary>
        /// Regenerates the notch for one size. It fails when the parent Rhino object or its node is
        /// missing, or when no geometry comes out. The position cache is updated after the notch is
        /// built. An existing Rhino curve is replaced in place. Otherwise a new curve is added with
        /// the notch colour and a generated name, and the parent is told the new id in place of the
        /// old RhinoId. Only on success is the node marked valid and its children evaluated.
        /// </summary>
        public override bool EvaluateNode(string size = "")
        {
            RhinoDoc doc = GetDoc();
            var target = Utility.FindObject(doc, ParentObjectId);
            if (target == null)
                return false;
            var parentNode = NodeRegistry.AcquireNode(doc, target, false);
            if (parentNode == null)
            {
                Logger.Error("Cannot retrieve parent node for notch");
                return false;
            }
            
            Curve targetCrv = parentNode.GetPureCachedCurve(size, false);
            // create notch first because same instance notch may shift their CurveDivide param
            Curve crv = CreateNotchGeometry(targetCrv, size);
            m_cache.CachePosition(m_actualDistance, targetCrv, size, DistanceFromStart);
            if (crv != null)
            {
                var notchCrvObj = Utility.FindObject(doc, RhinoId);
                if (RhinoId != Guid.Empty && notchCrvObj != null)
                {
                    ReplaceCurve(doc, RhinoId, crv, size);
                }else
                {
                    Guid nuId = RhinoId;
                    var attrs = doc.CreateDefaultAttributes();
                    attrs.ColorSource = ObjectColorSource.ColorFromObject;
                    attrs.ObjectColor = GetDefaultNodeColor();
                    attrs.Name = GenerateName();
                    RhinoId = AddCurve(doc, crv, attrs, size);
                    parentNode.ReplaceChild(this, nuId);
                    if (Kind == Sort.Intersection && nuId == Guid.Empty)
                    {   // if the intersecting object is deleted when adding/graphing notch
                        // intersping object can temporarily reference a notch.
                        // and after notch's regenerate, the id value of notch get updated
                        // thus, this added necessary check to set itself as dependent.
                        PatternNode other = NodeRegistry.Get(DocId, IntersectingObject);
                        if (other != null)
                        {
                            other.ReplaceDependent(this, nuId);
                        }
                    }
                }
            }
            else
            {
                return false;
            }
            IsValid = true;
            EvaluateChildren(doc, size);
            return true;
        }

        /// <summary>
        /// The notch colour comes from NodeSettings, not from data held by the node.
        /// </summary>
        protected override Color ExtractNodeColor()
        {
            return NodeSettings.NotchColor;
        }

        /// <summary>
        /// A progressive id is assigned only while it is still -1, then shown in names such as
        /// "notch (3)".
        /// </summary>
        protected internal override string GenerateName()
        {
            if (ProgressiveId == -1)
                SetProgressiveId();
            return "notch (" + ProgressiveId + ")";
        }

        /// <summary>
        /// Intersection notches also list the intersecting node among their ancestors when it is
        /// registered; distance notches add nothing here.
        /// </summary>
        protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
        {
            if (Kind == Sort.Intersection)
            {
                var node = NodeRegistry.Get(DocId, IntersectingObject);
                if (node != null)
                    ancestors.Add(node);
            }
        }

        /// <summary>
        /// Remaps ancestor ids using idMap from old to new ids. An id found as a key is replaced.
        /// An id already among the values counts as remapped. Any other id makes the result false.
        /// The intersecting id is remapped only for intersection notches, and an empty one is
        /// skipped.
        /// </summary>
        protected internal override bool UpdateAncestors(Dictionary<Guid, Guid> idMap)
        {
            bool ok = true;
            if (idMap.ContainsKey(ParentObjectId))
                ParentObjectId = idMap[ParentObjectId];
            else if (!idMap.ContainsValue(ParentObjectId))
                ok = false;
            if (IntersectingObject != Guid.Empty)
            {
                if (Kind == Sort.Intersection && idMap.ContainsKey(IntersectingObject))
                    IntersectingObject = idMap[IntersectingObject];
                else if (!idMap.ContainsValue(IntersectingObject))
                    ok = false;
            }
            return ok;
        }

        /// <summary>
        /// Moves the notch when an ancestor is replaced. For intersection notches, a replacement
        /// that is the other curve of the pair swaps the base and intersecting curves. Otherwise
        /// either the hint is reparametrized onto the new intersecting curve or the notch moves
        /// under the new parent. Distance notches get their distance reparametrized and Flip
        /// toggled when the curve directions differ. Returns false when a cached curve is missing
        /// or when the old ancestor is neither the parent nor the intersecting object.
        /// </summary>
        protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, DependantNode.ReplacementType type)
        {
            bool isJoin = type == DependantNode.ReplacementType.Join;
            if (Kind == Sort.Intersection)
            {
                if (oldAncestor.RhinoId == IntersectingObject)
                {
                    if (newAncestor.RhinoId == ParentObjectId)
                    {
                        SwapBaseAndIntersect();
                        return true;
                    }
                    else
                    {
                        var parent = NodeRegistry.Get(DocId, IntersectingObject);
                        // The hint is converted before IntersectingObject changes, because parent
                        // is looked up from the current id.
                        IntersectionHint = MathHelper.Reparametrize(IntersectionHint, parent, newAncestor, isJoin);
                        IntersectingObject = newAncestor.RhinoId;
                        return true;
                    }
                }
                else if (oldAncestor.RhinoId == ParentObjectId)
                {
                    if (newAncestor.RhinoId == IntersectingObject)
                    {
                        SwapBaseAndIntersect();
                        return true;
                    }
                    else
                    {
                        oldAncestor.RemoveDependent(this);
                        newAncestor.AddChild(this);
                        return true;
                    }
                }
            }
            else
            {
                Curve oldCrv = oldAncestor.GetCachedCurve();
                if (oldCrv == null)
                    return false;
                Curve newCrv = newAncestor.GetCachedCurve();
                if (newCrv == null)
                    return false;
                ActualDistance = MathHelper.ReparametrizeDistance(ActualDistance, oldCrv, newCrv, isJoin);
                if(!GeometryUtility.HaveCurvesSameDirection(oldCrv, newCrv))
                {
                    Flip = !Flip;
                }
                oldAncestor.RemoveDependent(this);
                newAncestor.AddChild(this);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Index of the intersecting curve inside a multi object, as returned by
        /// MultiObjectNode.Filter; -1 means the node's plain curve is used.
        /// </summary>
        private int m_intersectionMultiIndex = -1;

        /// <summary>
        /// Returns the intersecting node's pure cached curve for the size. For a multi object it
        /// returns the curve at m_intersectionMultiIndex, clamped to the last one, so index 5 with
        /// three curves gives index 2. Returns null when the node is not registered.
        /// </summary>
        Curve GetIntersectingCurve(string targetSize, bool translate)
        {
            var node = NodeRegistry.Get(DocId, m_intersectingObject.Get());
            if(node != null)
            {
                if(m_intersectionMultiIndex >= 0)
                {
                    if(node is MultiObjectNode multiNode)
                    {
                        List<Curve> multiCrv = multiNode.GetPureMultiCacheCurve(targetSize, translate);
                        int index = m_intersectionMultiIndex < multiCrv.Count ? m_intersectionMultiIndex : multiCrv.Count - 1;
                        return multiCrv[index];
                    }
                }
                return node.GetPureCachedCurve(targetSize, translate);
            }
            return null;
        }

        /// <summary>
        /// Turns the intersecting curve into the parent and the parent into the intersecting curve,
        /// unless the intersecting node is a multi object. The hint is recomputed first, while
        /// GetIntersectingCurve still returns the old intersecting curve. Then the ids are switched
        /// and the former intersecting node adopts the notch.
        /// </summary>
        public void SwapBaseAndIntersect()
        {
            PatternNode oldParent = NodeRegistry.Get(DocId, ParentObjectId);

            PatternNode intersecting = NodeRegistry.Get(DocId, IntersectingObject);
            // first, we need to check whether the new parent is the result of a multi
            // This would cut link from the notch to the parent as a multi is only making node as dependents, not sons.
            // But in the meantime, things like join will take it as base curve too, and when multi is regenerated, new node become dependent of joined curve too...
            // so that means for the user, the notch would actually move from one base curve to the other and it is unintutive...
            // current strategy is to simply ignore the flip with a direction line menual telling user that not possible. (deemed the most simple option)
            // if there are more complains, we can introduce actual change between normal node and dependent node, and allow actual attach to the result of the multi (tricky)
            if (intersecting is MultiObjectNode)
                return;

            Curve isect = GetIntersectingCurve("", false);

            // if we just swap parameter, we can work but it appears that notch is moved to the other point.
            // this might be too much, so adjusting the hint to keep the notch at the same place.
            IntersectionHint = ComputeIntersectionHint(GetDoc(), oldParent, isect, IntersectionHint);

            IntersectingObject = oldParent.RhinoId;
            intersecting.AddChild(this);
        }
        /// <summary>
        /// Value description of an intersection notch by ids, parameter, multi index and flags,
        /// compared field by field.
        /// </summary>
        public class IsectBasedData 
        {
            public Guid BaseId;
            public Guid ObjId;
            public double IsectParam;
            public int IsectMultiIndex = -1;
            public bool Flip;
            public bool IsNormal;
            public override bool Equals(object obj)
            {
                if(obj is IsectBasedData isectData)
                {
                    return isectData.BaseId == BaseId && isectData.ObjId == ObjId
                        && isectData.Flip == Flip && isectData.IsectParam == IsectParam && isectData.IsNormal == IsNormal && isectData.IsectMultiIndex == IsectMultiIndex;
                }
                return false;
            }
            /// <summary>
            /// Hashes a subset of the fields Equals compares, so equal instances still hash alike.
            /// </summary>
            public override int GetHashCode()
            {
                return Tuple.Create(ObjId, IsectParam, Flip, IsNormal).GetHashCode();
            }
        };
        /// <summary>
        /// Same swap as the instance method, but applied only to an IsectBasedData; no node is
        /// changed. It does nothing when the intersecting node is missing or is a multi object, and
        /// it uses the node's cached curve rather than a size-specific one.
        /// </summary>
        public static void SwapBaseAndIntersect(RhinoDoc doc, IsectBasedData data)
        {
            PatternNode oldParent = NodeRegistry.Get(doc, data.BaseId);

            PatternNode intersecting = NodeRegistry.Get(doc, data.ObjId);
            if (intersecting == null)
                return;
            if (intersecting is MultiObjectNode)
                return;

            Curve isect = intersecting.GetCachedCurve();

            // if we just swap parameter, we can work but it appears that notch is moved to the other point.
            // this might be too much, so adjusting the hint to keep the notch at the same place.
            data.IsectParam = ComputeIntersectionHint(doc, oldParent, isect, data.IsectParam);

            data.ObjId = oldParent.RhinoId;
            data.BaseId = intersecting.RhinoId;
        }
        /// <summary>
        /// Overload that intersects with the other node's cached curve.
        /// </summary>
        public static double ComputeIntersectionHint(RhinoDoc doc, PatternNode baseNode, PatternNode other, double isectParam)
        {
            return ComputeIntersectionHint(doc, baseNode, other.GetCachedCurve(), isectParam);
        }
        /// <summary>
        /// Converts a parameter on crv into the matching parameter on the base curve. All crossings
        /// are found, the one whose crv parameter (ParameterB) is nearest isectParam is chosen, and
        /// its base-curve parameter (ParameterA) is returned. With crossings at crv parameters 0.2
        /// and 0.8 and isectParam 0.7, the second is picked. The document tolerance is used when a
        /// document is given, NotchTolerance otherwise.
        /// </summary>
        public static double ComputeIntersectionHint(RhinoDoc doc, PatternNode baseNode, Curve crv, double isectParam)
        {
            double tol = doc?.ModelAbsoluteTolerance ?? NotchTolerance;
            var intersections = Intersection.CurveCurve(baseNode.GetCachedCurve(), crv,
                tol, tol);

            if (intersections == null || intersections.Count == 0)
                return isectParam; // this should never happen.
            if(intersections.Count > 1)
            {
                IntersectionEvent closestEvent = intersections[0];
                double closestDistance = Math.Abs(isectParam - closestEvent.ParameterB);
                for (int i = 1; i < intersections.Count; i++)
                {
                    IntersectionEvent isectEvent = intersections[i];
                    double distance = Math.Abs(isectParam - isectEvent.ParameterB);
                    if (distance < closestDistance)
                    {
                        closestEvent = isectEvent;
                        closestDistance = distance;
                    }
                }
                return closestEvent.ParameterA;
            }
            return intersections[0].ParameterA;
        }

        /// <summary>
        /// Always returns null for notches.
        /// </summary>
        public override Curve GetFullCurve()
        {
            return null;
        }
        /// <summary>
        /// Makes a new notch under the same parent and copies position, orientation, shape and size
        /// settings, plus the intersecting reference and multi index. The intersecting id passes
        /// through the Filter step of its setter again.
        /// </summary>
        protected override DependantNode CloneNode()
        {
            NotchNode nuNode = Create(NodeRegistry.Get(DocId, ParentObjectId), Kind);
            nuNode.ActualDistance = ActualDistance;
            nuNode.DistanceFromStart = DistanceFromStart;
            nuNode.Flip = Flip;
            nuNode.Height = Height;
            nuNode.IntersectionHint = IntersectionHint;
            nuNode.Shape = Shape;
            nuNode.Width = Width;
            nuNode.SmoothRadius = SmoothRadius;
            nuNode.IntersectingObject = IntersectingObject;
            nuNode.m_intersectionMultiIndex = m_intersectionMultiIndex;
            return nuNode;
        }

        /// <summary>
        /// Adds the notch to a preview map keyed by Rhino id. Curves already in the map, such as
        /// pending edits of the parent or intersecting curve, take precedence over cached curves.
        /// Returns false when the parent node or intersecting curve cannot be found. Geometry is
        /// built for the base size only, and a null result is still stored.
        /// </summary>
        protected internal override bool FillWithPreview(ref Dictionary<Guid, Curve> previewDict)
        {
            Curve parent;
            if(previewDict.ContainsKey(ParentObjectId))
            {
                parent = previewDict[ParentObjectId];
            }else
            {
                var parentNode = NodeRegistry.Get(DocId, ParentObjectId);
                if (parentNode == null)
                    return false;
                else
                    parent = parentNode.GetCachedCurve();
            }
            if (Kind == Sort.Distance)
            {
                previewDict[RhinoId] = CreateNotchGeometry(parent);
            }else{
                Curve other;
                if (previewDict.ContainsKey(IntersectingObject))
                {
                    other = previewDict[IntersectingObject];
                }
                else
                {
                    Curve tmpOther = GetIntersectingCurve("", false);
                    if (tmpOther == null)
                        return false;
                    else
                        other = tmpOther;
                }
                previewDict[RhinoId] = CreateIntersectionBasedGeometry(parent, other, IntersectionHint, Flip);

            }
            return true;
        }

        public override NodeSemantic GetNodeSemantic()
        {
            return NodeSemantic.Notch;
        }

        /// <summary>
        /// Each call returns a new property collection for the property grid.
        /// </summary>
        public override NodePropertyCollection GetNodeProperties()
        {
            return new NotchNodeProperties();
        }
        /// <summary>
        /// Property grid view over one or more selected notches. Getters show the first node's
        /// value; setters call StoreSnapshots once and then apply the value to every node.
        /// </summary>
        class NotchNodeProperties : NodePropertyCollection
        {
            internal NotchNodeProperties()
            {
                CanFlip = true;
                var grouping = I18n.Tr("Notch");
                TranslateProperty("Width", I18n.Tr("Width"), grouping);
                TranslateProperty("Height", I18n.Tr("Height"), grouping);
                TranslateProperty("Shape", I18n.Tr("Shape"), grouping);
                TranslateProperty("SmoothRadius", I18n.Tr("SmoothRadius"), grouping);
            }
            NotchNode GetNotchNode()
            {
                // Displayed values come from the first node only.
                return Nodes[0] as NotchNode;
            }
            [System.ComponentModel.Category("Notch")]
            [System.ComponentModel.DisplayName("Width")]
            public double Width
            {
                get
                {
                    return GetNotchNode().Width;
                }
                set
                {
                    StoreSnapshots();
                    // Each assignment goes through the node's Width setter, so a negative entry is
                    // ignored and zero becomes 0.01.
                    foreach (var dn in Nodes)
                    {
                        (dn as NotchNode).Width = value;
                    }
                }
            }
            [System.ComponentModel.Category("Notch")]
            [System.ComponentModel.DisplayName("Height")]
            public double Height
            {
                get
                {
                    return GetNotchNode().Height;
                }
                set
                {
                    // Goes through the node's Height setter, so a negative entry stores its
                    // magnitude and flips each notch.
                    StoreSnapshots();
                    foreach (var dn in Nodes)
                    {
                        (dn as NotchNode).Height = value;
                    }
                }
            }
            [System.ComponentModel.Category("Notch")]
            [System.ComponentModel.DisplayName("Shape")]
            public ShapeType Shape
            {
                get
                {
                    return GetNotchNode().Shape;
                }
                set
                {
                    StoreSnapshots();
                    foreach (var dn in Nodes)
                    {
                        (dn as NotchNode).Shape = value;
                    }
                }
            }
            [System.ComponentModel.Category("Notch")]
            [System.ComponentModel.DisplayName("SmoothRadius")]
            public double SmoothRadius
            {
                get
                {
                    return GetNotchNode().SmoothRadius;
                }
                set
                {
                    // A negative entry is stored by its magnitude through the node's SmoothRadius
                    // setter.
                    StoreSnapshots();
                    foreach (var dn in Nodes)
                    {
                        (dn as NotchNode).SmoothRadius = value;
                    }
                }
            }

            /// <summary>
            /// Intersection notches swap base and intersecting curve on every call and toggle Flip
            /// only every second call, through RequireFlip. Starting from false, the first call
            /// swaps only, the second swaps and flips, and then the cycle repeats. Distance notches
            /// just toggle Flip.
            /// </summary>
            public override void Flip()
            {
                StoreSnapshots();
                foreach (var dn in Nodes)
                {
                    NotchNode notch = (dn as NotchNode);
                    if (notch.Kind == Sort.Intersection)
                    {
                        notch.SwapBaseAndIntersect();
                        if (notch.RequireFlip)
                        {
                            notch.Flip = !notch.Flip;
                        }
                        notch.RequireFlip = !notch.RequireFlip;
                    }
                    else
                        notch.Flip = !notch.Flip;
                }
            }
        }
    }

}
