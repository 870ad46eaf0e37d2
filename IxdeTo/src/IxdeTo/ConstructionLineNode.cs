using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;

namespace IxdeTo
{
    /// <summary>
    /// Specialization class that represent a construction line - i.e a line that is used to create pattern that can't be
    /// modified by the user directly. Construction line can be created from distance from the end or start of a pattern
    /// or from an intersection with another curve. This class also permits the creation of a construction line on the
    /// basis of another construction line.
    /// </summary>
    public class ConstructionLineNode : DependantNode, IConstructionLike
    {
        /// <summary>
        /// Possible sorts for ConstructionLineNode
        /// </summary>
        public enum Sort
        {
            /// <summary>
            /// Distance is one of the construction line kind
            /// </summary>
            Distance = 1,

            /// <summary>
            /// Intersection is one of the construction line kind
            /// </summary>
            Intersection = 2,

            /// <summary>
            /// Percentage is one of the construction line kind.
            /// Represents a construction line based on percentage of parent pattern starting from 
            /// the base.
            /// </summary>
            Percentage = 3
        };

        /// <summary>
        /// Default length parameter
        /// </summary>
        public const double DefaultLength = 10.0;

        /// <summary>
        /// Default angle parameter
        /// </summary>
        public const double DefaultAngle = 90.0;

        /// <summary>
        /// Default distance from start
        /// </summary>
        public const double DefaultDistFromStart = 0.0;

        /// <summary>
        /// Default percentage/100 from start
        /// </summary>
        public const double DefaultPercFromStart = 0.0;

        // our value
        private double m_length = DefaultLength;

        /// <summary>
        /// Gets or sets the angle (in degree) at which geometry will be rotated (from the intersecting curve).
        /// </summary>
        [Persistent]
        public double Angle { get; set; } = DefaultAngle;

        /// <summary>
        /// Normalized value in mm between added measure points
        /// </summary>
        [Persistent]
        public double NormalizedCache { get; set; } = -1.0;

        /// <summary>
        /// Stores <see cref="Length"/>
        /// </summary>
        public double Length
        {
            // Non-positive values are ignored rather than clamped, so the previous length is kept.
            // A zero or negative length from a file or the property grid leaves the line at its
            // earlier size (10 by default).
            get => m_length;
            set
            {
                if (value > 0.0)
                {
                    m_length = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets distance of the construction line from start [mm].
        /// </summary>
        public double DistanceFromStart { 
            get => m_distanceFromStart; 
            set => SetDistanceFromStart(value);
        }

        /// <summary>
        /// Clamps value to accepted range - 0, length of parent pattern
        /// </summary>
        /// <param name="value"></param>
        private void SetDistanceFromStart(double value)
        {
            // The clamp needs the parent curve. Without a registered parent, or while the parent
            // has no cached curve, the value is stored unclamped, so a later read may still see a
            // negative or over-long distance.
            PatternNode parent = NodeRegistry.Get(DocId, ParentObjectId);
            if (parent != null) 
            {
                Curve parentCurve = parent.GetCachedCurve();
                if (parentCurve == null) 
                {
                    m_distanceFromStart = value;
                    return;
                }
                // Range is [0, parentLength]. For example, with a 250 mm parent, a value of 300 is
                // stored as 250 and -5 is stored as 0.
                double parentLength = parentCurve.GetLength();
                if (value < 0.0)
                {
                    m_distanceFromStart = 0.0;
                    return;
                }
                if (value > parentLength)
                {
                    m_distanceFromStart = parentLength;
                    return;
                }
                m_distanceFromStart = value;
            } else
            {
                m_distanceFromStart = value;
            }
        }

        /// <summary>
        /// Gets or sets distance of the construction line from start [%].
        /// </summary>
        public double PercentageFromStart { 
            get => m_percentageFromStart;
            // Clamped to [0, 100]. The value is a percentage, not a fraction: 50 means halfway
            // along the parent.
            set
            {
                if (value < 0.0)
                {
                    m_percentageFromStart = 0.0;
                    return;
                }
                if (value > 100.0)
                {
                    m_percentageFromStart = 100.0;
                    return;
                }
                m_percentageFromStart = value;
            }
        }

        /// <summary>
        /// Gets or sets whether the construction line has to drawn on both left and right side
        /// for the base curve.
        /// </summary>
        [Persistent]
        public bool BothSides
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the intersection (parameter) used to generate the construction line.
        /// Parameter is always in relation to the intersecting object (not the parent).
        /// </summary>
        [Persistent]
        public double IntersectionHint { get; set; }

        /// <summary>
        /// Gets or sets object intersecting us
        /// </summary>
        [Persistent]
        public Guid IntersectingObject
        {
            get => m_intersectingObject.Get();
            // A descendant of this line cannot become its intersecting object, because that would
            // create a dependency cycle. Such a value is logged and dropped, and the previous
            // reference is kept.
            set
            {
                if (FindDescendant(value) == null)
                {
                    m_intersectingObject.Set(value, this);
                }
                else
                {
                    Logger.Error("Intersecting object is dependant of this construction line!");
                }
            }
        }

        /// <summary>
        /// These fields are declared here, but the property initializers above still see them
        /// initialised, because C# runs all field initializers before the constructor body whatever
        /// their order.
        /// </summary>
        private double m_distanceFromStart = DefaultDistFromStart;
        private double m_percentageFromStart = DefaultPercFromStart;

        // intersecting object
        private AncestorRef m_intersectingObject = new AncestorRef(Guid.Empty, null);

        /// <summary>
        /// Gets or sets line generation kind
        /// </summary>
        [Persistent]
        public Sort Kind { get; set; } = Sort.Distance;

        /// <summary>
        /// Creates an empty distance based construction line node.
        /// </summary>
        public ConstructionLineNode() : this(null, Sort.Distance) { }

        /// <summary>
        /// Creates an instance of the class from <paramref name="doc"/> and a sort.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="constructionSort"></param>
        internal ConstructionLineNode(RhinoDoc doc, Sort constructionSort) : base(doc) {
            Kind = constructionSort;
        }

        /// <summary>
        /// Helper create function
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="constructionSort"></param>
        /// <returns></returns>
        public static ConstructionLineNode Create(PatternNode parent, ConstructionLineNode.Sort constructionSort)
        {
            ConstructionLineNode newCNode = new ConstructionLineNode(parent.GetDoc(), constructionSort);
            parent.AddChild(newCNode);
            return newCNode;
        }

        /// <summary>
        /// Create another construction line node from a base (to handle LinkedCurve split mode)
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="constructionSort"></param>
        /// <returns></returns>
        public static ConstructionLineNode Create(PatternNode parent, ConstructionLineNode.Sort constructionSort, ConstructionUtils.GeometryData data)
        {
            ConstructionLineNode newCNode = Create(parent, constructionSort);
            // Assignment goes through the setters, so a non-positive length is ignored and
            // DistanceFromStart is clamped against the new parent. This is why the node is
            // attached to the parent by Create first.
            newCNode.Length = data.Length;
            newCNode.Angle = data.Angle;
            newCNode.NormalizedCache = data.NormalizedCache;
            newCNode.BothSides = data.BothSides;
            newCNode.DistanceFromStart = data.DistanceFromStart;
            return newCNode;
        }

        /// <summary>
        /// Overriden. Serializes <see cref="Length"/>, <see cref="Angle"/>, <see cref="DistanceFromStart"/>,
        /// then (if version is at least 2018) <see cref="BothSides"/> then serializes <see cref="Kind"/>,
        /// <see cref="IntersectingObject"/> and <see cref="IntersectionHint"/> if verion is at least 2018r4
        /// and then (if version is at least 2019R0 serializes <see cref="PercentageFromStart"/> to
        /// <paramref name="archive"/> 
        /// </summary>
        /// <param name="archive"></param>
        /// <param name="version"></param>
        protected internal override void Write(IOutputArchive archive, uint version)
        {
            // Field order must mirror Read exactly. Each version gate appends fields at the end,
            // so files written with an older version still read back correctly.
            base.Write(archive, version);
            archive.WriteDouble(Length);
            archive.WriteDouble(Angle);
            // The getter's value is written as is. Because Read assigns through the clamping
            // setter, a stored distance longer than the parent comes back clamped if the parent is
            // already registered when Read runs.
            archive.WriteDouble(DistanceFromStart);
            if (version >= Persistency.Version2018R2) archive.WriteBool(BothSides);
            if (version >= Persistency.Version2018R4) {
                // Kind is stored by name rather than by number, so renaming an enum member breaks
                // loading of existing files.
                archive.WriteString(Kind.ToString());
                archive.WriteGuid(m_intersectingObject.Get());
                archive.WriteDouble(IntersectionHint);
            }
            if (version >= Persistency.Version2019R0) archive.WriteDouble(PercentageFromStart);
        }

        /// <summary>
        /// Overriden. Reads <see cref="Length"/>, <see cref="Angle"/>, <see cref="DistanceFromStart"/>.
        /// Reads <see cref="BothSides"/> if <paramref name="version"/> is at least 2018.
        /// Reads <see cref="Kind"/>, <see cref="IntersectingObject"/> and <see cref="IntersectionHint"/>
        /// if <paramref name="version"/> is at least 2018R4.
        /// Reads <see cref="PercentageFromStart"/> if <paramref name="version"/> is at least 2019R0.
        /// </summary>
        /// <param name="archive"></param>
        /// <param name="version"></param>
        protected internal override void Read(IInputArchive archive, uint version)
        {
            base.Read(archive, version);
            Length = archive.ReadDouble();
            Angle = archive.ReadDouble();
            // Same order as Write. Adding a field anywhere but after the last version gate shifts
            // every later value.
            DistanceFromStart = archive.ReadDouble();
            if (version >= Persistency.Version2018R2)
            {
                BothSides = archive.ReadBool();
            }
            if (version >= Persistency.Version2018R4)
            {
                Sort sort = Sort.Distance;
                // An unknown or empty name makes TryParse fail. TryParse then resets the out value
                // to default(Sort), which is 0 and not a named member, rather than falling back to
                // Distance.
                Enum.TryParse<Sort>(archive.ReadString(), out sort);
                Kind = sort;

                // set IntersectingObject
                var id = archive.ReadGuid();
                // The field is set directly, bypassing the IntersectingObject setter, so no
                // descendant check is done while loading. The descendant tree may not be complete
                // yet.
                m_intersectingObject.Set(id, this);
                IntersectionHint = archive.ReadDouble();
            }
            if (version >= Persistency.Version2019R0)
            {
                PercentageFromStart = archive.ReadDouble();
            }
        }

        /// <summary>
        /// Helper function that computes a distance between a base line and an object
        /// that intersect it
        /// </summary>
        /// <param name="target"></param>
        /// <param name="other"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public double ComputeDistanceFromStart(Curve target, Curve other, out double param)
        {
            param = 0.0;
            // IntersectionHint picks which intersection to use when the curves cross more than
            // once. It is a parameter on the intersecting curve, so the position on target is
            // taken from ParameterB.
            IntersectionEvent point = FastIntersection.GetClosestIntersection(other, target, IntersectionHint, 0.01);
            if (point == null)
            {
                // No intersection gives a distance of 0 and param 0.0, not the target's domain
                // start. The line is then built at parameter 0 even when the domain starts
                // elsewhere.
                return 0.0;
            }
            param = point.ParameterB;

            // get length of curve
            var targetLength = target.GetLength();

            // get the intersection length from start
            var distanceFromStart = target.GetLength(new Interval(target.Domain.Min, point.ParameterB));

            // Clamp the value
            if (distanceFromStart < 0.0)
            {
                distanceFromStart = 0.0;
            }
            else if (distanceFromStart > targetLength)
            {
                distanceFromStart = targetLength;
            }
            return distanceFromStart;
        }

        /// <summary>
        /// Creates the Geometry for the construction line.
        /// Currently supported: distance, intersection and percentage based construction line.
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public Curve CreateGeometry(Curve target, string targetSize = "")
        {
            Curve geometry = null;
            switch (Kind)
            {
                case Sort.Distance:
                    geometry = ConstructionUtils.CreateDistanceGeometry(this, target, targetSize);
                    break;
                case Sort.Intersection:
                    // Intersection kind requires a registered intersecting node. A missing one
                    // makes dependency null, and the next line throws.
                    var length = target.GetLength();
                    PatternNode dependency = NodeRegistry.Get(DocId, m_intersectingObject.Get());
                    var param = 0.0;
                    // The backing field is written directly to skip the setter's
                    // clamp-against-parent lookup. ComputeDistanceFromStart already clamps to the
                    // target's length.
                    m_distanceFromStart = ComputeDistanceFromStart(target, dependency.GetCachedCurve(targetSize), out param);
                    // The normalized cache is refreshed only for the base size. Evaluations for a
                    // named size must not overwrite it.
                    if (string.IsNullOrEmpty(targetSize))
                    {
                        NormalizedCache = ConstructionUtils.GetDistancePercentage(target, m_distanceFromStart);
                    }
                    geometry = CreateIntersectionBasedGeometry(target, param);
                    break;
                case Sort.Percentage:
                    // This re-clamps in case the field was set without the setter. Values stay in
                    // [0, 100].
                    if (m_percentageFromStart < 0.0)
                    {
                        m_percentageFromStart = 0.0;
                    }
                    else if (m_percentageFromStart > 100.0)
                    {
                        m_percentageFromStart = 100.0;
                    }
                    if (string.IsNullOrEmpty(targetSize))
                    {
                        // Percent becomes a fraction. For example, 25 % gives 0.25, the form
                        // stored in NormalizedCache.
                        NormalizedCache = m_percentageFromStart / 100.0;
                    }
                    ConstructionUtils.GeometryData data = new ConstructionUtils.GeometryData(m_distanceFromStart, Length, Angle, BothSides, NormalizedCache);
                    geometry = ConstructionUtils.CreatePercentageGeometryFromData(target, data);
                    break;
            }

            return geometry;
        }

        /// <summary>
        /// Creates geometry when the construction line is based on intersection with another pattern
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public Curve CreateIntersectionBasedGeometry(Curve target, double intersectionParam, string size = "")
        {
            // intersectionParam must be a parameter of target, such as ParameterB from
            // ComputeDistanceFromStart, not the hint on the other curve.
            var point = target.PointAt(intersectionParam);
            var topoint = target.TangentAt(intersectionParam);
            // The tangent is rotated in the world XY plane, so the result assumes a planar curve
            // lying in XY. An angle of 90 gives a perpendicular line.
            topoint.Rotate(RhinoMath.ToRadians(Angle), Vector3d.ZAxis);
            if (BothSides)
            {
                // For both sides, the start is moved back by Length along the rotated direction
                // and the line is doubled. For example, with Length 10 it runs from -10 to +10
                // around the point.
                point = point - topoint * Length;
            }
            return new LineCurve(new Line(point, topoint, BothSides ? Length * 2.0 : Length));
        }

        /// <summary>
        /// Overriden. Calculates construction geometry based of length/offsets defined in this node and length
        /// of underlying.
        /// </summary>
        /// <returns></returns>
        public override bool EvaluateNode(string size = "")
        {
            RhinoDoc doc = GetDoc();
            Rhino.DocObjects.RhinoObject parent = Utility.FindObject(doc, ParentObjectId);
            if (parent == null)
            {
                return false;
            }

            // get parent pattern node
            PatternNode parentNode = NodeRegistry.AcquireNode(doc, parent);
            if (parentNode == null)
            {
                // a general error
                Logger.Error("Cannot retrieve base line");
                return false;
            }
            // The pure cached curve for the requested size is used as the base. Taking the generic
            // cached curve would ignore size variants.
            Curve parentCurve = parentNode.GetPureCachedCurve(size);
          
            Curve geometry = CreateGeometry(parentCurve, size);
            if (geometry == null)
            {
                // error
                Logger.Error("Couldn't create construction line geometry");
                return false;
            }
            var tempObject = Utility.FindObject(doc, RhinoId);
            // An existing document object is updated in place. A stale or empty id falls through
            // to creating a new object.
            if (RhinoId != Guid.Empty && tempObject != null)
            {
                ReplaceCurve(doc, RhinoId, geometry, size);
            }
            else
            {
                // No object found - create new one
                Guid oldId = RhinoId;
                var attrs = doc.CreateDefaultAttributes();
                attrs.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
                attrs.ObjectColor = GetDefaultNodeColor();
                attrs.Name = GenerateName();
                // RhinoId changes here. The parent and, for intersections, the intersecting node
                // still key this child by oldId, so both must be told about the swap.
                RhinoId = AddCurve(doc, geometry, attrs, size);

                // Update parent of this node.
                parentNode.ReplaceChild(this, oldId);

                // This is done only on the first creation (oldId empty). On later recreations the
                // intersecting node is not updated here.
                if(Kind == Sort.Intersection && oldId == Guid.Empty)
                {
                    // it is our first evaluation - possibly after a mirror - fix refs
                    PatternNode dependency = NodeRegistry.Get(DocId, m_intersectingObject.Get());
                    if(dependency != null)
                    {
                        // this will set intersecting object to our new id
                        dependency.ReplaceDependent(this, oldId);
                    }
                }
            }
            // Children are evaluated last, so they see this line's new geometry and id.
            EvaluateChildren(doc, size);
            return true;
        }

        /// <summary>
        /// Overriden.
        /// </summary>
        /// <returns></returns>
        protected override Color ExtractNodeColor()
        {
            return NodeSettings.ConstructionLineColor;
        }

        /// <summary>
        /// Overriden, creates custom name consisting of ConstructionUtils prefix and the progressive id.
        /// </summary>
        /// <returns></returns>
        protected internal override string GenerateName()
        {
            return ConstructionUtils.GenerateName(this);
        }

        /// <summary>
        /// Overriden - adds construction ancestor too.
        /// </summary>
        /// <param name="ancestors"></param>
        protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
        {
            if (Kind == Sort.Intersection)
            {
                PatternNode otherLine = NodeRegistry.Get(DocId, IntersectingObject);
                if(otherLine != null)
                    ancestors.Add(otherLine);
            }
        }

        /// <summary>
        /// Overriden - handles IntersectingObject.
        /// </summary>
        /// <param name="idMap"></param>
        /// <returns>true if all guids were defined, otherwise false</returns>
        protected internal override bool UpdateAncestors(Dictionary<Guid, Guid> idMap)
        {
            bool res = true;

            // check the member parent id first using idMap
            if (idMap.ContainsKey(ParentObjectId))
            {
                ParentObjectId = idMap[ParentObjectId];
            }
            else if (!idMap.ContainsValue(ParentObjectId))
            {
                res = false;
            }

            // check the construction line node ids
            if (IntersectingObject != Guid.Empty)
            {
                // For non-intersection kinds a leftover IntersectingObject id is not remapped, but
                // it is still validated.
                if (Kind == Sort.Intersection && idMap.ContainsKey(IntersectingObject))
                {
                    IntersectingObject = idMap[IntersectingObject];
                }
                else if (!idMap.ContainsValue(IntersectingObject))
                {
                    res = false;
                }
            }
            return res;
        }

        /// <summary>
        /// Overriden - handles IntersectingObject.
        /// </summary>
        /// <param name="oldAncestor"></param>
        /// <param name="newAncestor"></param>
        /// <returns></returns>
        protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
        {
            // if this is a JOIN operation
            var doReparametrize = type == ReplacementType.Join;
            if (Kind == Sort.Intersection)
            {
                // Replacing the intersecting curve with this line's own base would leave the line
                // intersecting its own parent. Swapping roles keeps two distinct curves.
                if (oldAncestor.RhinoId == IntersectingObject)
                {
                    if (newAncestor.RhinoId == ParentObjectId)
                    {
                        SwapBaseAndIntersect();
                        return true;
                    }
                    // rescale isectparam because we changed the curve
                    PatternNode isectCurveNode = NodeRegistry.Get(DocId, IntersectingObject);
                    // The hint is a parameter on the intersecting curve, so it is remapped from
                    // the old curve's domain to the new one. Otherwise it would point to an
                    // unrelated spot.
                    IntersectionHint = MathHelper.Reparametrize(IntersectionHint, isectCurveNode, newAncestor, doReparametrize);
                    IntersectingObject = newAncestor.RhinoId;
                    return true;
                }
                else if (oldAncestor.RhinoId == ParentObjectId)
                {
                    if (newAncestor.RhinoId == IntersectingObject)
                    {
                        SwapBaseAndIntersect();
                        return true;
                    }
                    // The old parent must drop this dependent before the new parent adopts it, so
                    // the node is never listed under two parents.
                    oldAncestor.RemoveDependent(this);
                    newAncestor.AddChild(this);
                    return true;
                }
            }
            else
            {
                // This branch covers the Distance and Percentage kinds, whose position is measured
                // along the parent.
                Curve oldCurve = oldAncestor.GetCachedCurve();
                if (oldCurve == null)
                {
                    // should not happen - PatternNode has at least one (clone of original curve assigned
                    // to it, which also has at least one)
                    return false;
                }
                Curve newCurve = newAncestor.GetCachedCurve();
                if (newCurve == null)
                {
                    return false;
                }

                // change parent from oldAncestor to newOne
                oldAncestor.RemoveDependent(this);
                newAncestor.AddChild(this);

                // we should check if the base line was reversed or not, in such case
                // we should invert our position
                DistanceFromStart = MathHelper.ReparametrizeDistance(DistanceFromStart, oldCurve, newCurve, doReparametrize);
                if (doReparametrize && !GeometryUtility.HaveCurvesSameDirection(oldCurve, newCurve))
                {
                    Angle += 180.0;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Overriden - calculates the construction line's curve if needed.
        /// </summary>
        /// <returns></returns>
        public override Curve GetFullCurve()
        {
            return ConstructionUtils.GetFullCurve();
        }

        /// <summary>
        /// Overriden - clones this construction line node.
        /// </summary>
        /// <returns></returns>
        protected override DependantNode CloneNode()
        {
            // The parent must be registered, or Create throws. NormalizedCache is not copied and
            // keeps its default in the clone.
            ConstructionLineNode clone = Create(NodeRegistry.Get(DocId, ParentObjectId), Kind);
            clone.Angle = Angle;
            clone.Length = Length;
            clone.BothSides = BothSides;
            clone.DistanceFromStart = DistanceFromStart;
            clone.IntersectingObject = IntersectingObject;
            clone.IntersectionHint = IntersectionHint;
            return clone;
        }

        /// <summary>
        /// Overriden. Preview purposes.
        /// </summary>
        /// <param name="previewDict"></param>
        /// <returns></returns>
        protected internal override bool FillWithPreview(ref Dictionary<Guid, Curve> previewDict)
        {
            // A preview is possible only when the parent's preview curve is in the dictionary.
            // Otherwise the caller falls back to non-preview geometry.
            if (previewDict.ContainsKey(ParentObjectId))
            {
                previewDict[RhinoId] = CreateGeometry(previewDict[ParentObjectId]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Overriden - returns <see cref="NodeSemantic.Construction"/>
        /// </summary>
        /// <returns></returns>
        public override NodeSemantic GetNodeSemantic()
        {
            return NodeSemantic.Construction;
        }

        /// <summary>
        /// Helper function that returns distances from an intersection with another curve
        /// (<paramref name="other"/>)
        /// </summary>
        /// <param name="other"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public List<double> GetDistanceFromIntersection(
            PatternNode other, 
            Curve target,
            string size,
            out CurveIntersections isects,
            double value = 0.0
        ) {
            isects = null;
            // Always returns two entries: the length before and the length after the first
            // intersection. They stay [0, 0] when there is no other node or no crossing.
            List<double> res = new List<double>() { 0.0, 0.0 };
            if (other == null)
            {
                return res;
            }

            Curve otherCurve = other.GetPureCachedCurve(size);
            if (otherCurve == null)
            {
                // With no curve to intersect, the supplied fallback value becomes the current
                // distance from start. The backing field is written directly, so no clamping is
                // applied.
                m_distanceFromStart = value;
                return res;
            }
            if (FastIntersection.CurveCurve(otherCurve, target, 0.01, 0.01, out isects))
            {
                // Only the first intersection event is used, even when the curves cross more than
                // once.
                res[0] = target.GetLength(new Interval(target.Domain.Min, isects[0].ParameterB));
                res[1] = target.GetLength(new Interval(isects[0].ParameterB, target.Domain.Max));
            }
            return res;
        }

        /// <summary>
        /// Helper function that returns distances from an intersection with another curve
        /// (<paramref name="other"/>) using a filler curveLength
        /// </summary>
        /// <param name="other"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public List<double> GetDistanceFromIntersection(
            PatternNode other,
            Curve target,
            double value = 0.0
        )
        {
            return GetDistanceFromIntersection(other, target, "", out var _, value);
        }

        /// <summary>
        /// Overriden - normalized cache value is to be recalculated.
        /// </summary>
        protected override void OnUndo()
        {
            // -1 marks the normalized cache as unknown, so it is recomputed on the next evaluation
            // instead of using a value made stale by undo.
            NormalizedCache = -1.0;
        }

        /// <summary>
        /// Swaps making IntersectObj the base and the construction line its decendant.
        /// 
        /// HINT: its used when an In-Type construction is based on another construction line. it has to be
        /// 'swapped' to became a offset-type construction line, since we can't place an In-Type construction
        /// on a curve which hasn't any geometry yet.
        /// </summary>
        private void SwapBaseAndIntersect()
        {
            // swap pattern nodes
            PatternNode parent = NodeRegistry.Get(DocId, ParentObjectId);
            PatternNode other = NodeRegistry.Get(DocId, IntersectingObject);

            // This is tricky thing:
            // since we are switching intersecting object behaviour to a construction line later,
            // we have to reparametrize our existing position hint value
            double absTol = GetDoc().ModelAbsoluteTolerance;
            // The cached curves are computed in parent/other order. So ParameterB lies on the
            // intersecting curve, where the hint was measured, and ParameterA lies on the parent.
            CurveIntersections intersections = Intersection.CurveCurve(parent.GetCachedCurve(), other.GetCachedCurve(), absTol, absTol);
            if(intersections != null && intersections.Count > 0)
            {
                IntersectionEvent isect = intersections[0];
                // Among all crossings, the one whose parameter on the intersecting curve is
                // closest to the old hint is chosen. This keeps the same crossing when there are
                // several.
                double diff = Math.Abs(IntersectionHint - isect.ParameterB);
                for(int i = 1; i < intersections.Count; i++)
                {
                    IntersectionEvent tempIsect = intersections[i];
                    double tempDiff = Math.Abs(IntersectionHint - tempIsect.ParameterB);
                    if(tempDiff < diff)
                    {
                        isect = tempIsect;
                        diff = tempDiff;
                    }
                }
                // After the swap the old parent becomes the intersecting object, so the hint is
                // re-expressed as a parameter on it.
                IntersectionHint = isect.ParameterA;
            }

            // This assignment runs through the setter's descendant check. AddChild then moves this
            // node under the former intersecting curve.
            IntersectingObject = parent.RhinoId;
            other.AddChild(this);
        }

        /// <summary>
        /// Overriden. Returns <see cref="ConstructionLineNodeProperty"/>.
        /// </summary>
        /// <returns></returns>
        public override NodePropertyCollection GetNodeProperties()
        {
            return new ConstructionLineNodeProperty();
        }

        /// <summary>
        /// Helper class for holding intersection parameters
        /// </summary>
        public class IsectBasedData
        {
            /// <summary>
            /// The base curve of our construction line
            /// </summary>
            public Guid BaseId;

            /// <summary>
            /// The intersection curve
            /// </summary>
            public Guid ObjId;

            /// <summary>
            /// Length of construction line from
            /// its start (after intersection)
            /// </summary>
            public double Length;

            /// <summary>
            /// Angle from its intersection
            /// </summary>
            public double Angle;

            /// <summary>
            /// Parameter of the intersection
            /// </summary>
            public double IsectParam;

            /// <summary>
            /// Flag for determinating if construction line
            /// has to be drawn on both sides after intersection
            /// </summary>
            public bool BothSides;

            /// <summary>
            /// Overriden. Sees if object is <see cref="IsectBasedData"/> and checks its params too.
            /// </summary>
            /// <param name="obj"></param>
            /// <returns></returns>
            public override bool Equals(object obj)
            {
                if (obj is IsectBasedData)
                {
                    IsectBasedData temp = (IsectBasedData)obj;
                    // Equality includes BaseId, but GetHashCode leaves it out. Equal objects
                    // therefore still hash alike, and items differing only in base land in the
                    // same bucket.
                    return temp.BaseId == this.BaseId
                        && temp.ObjId == this.ObjId
                        && temp.Length == this.Length
                        && temp.IsectParam == this.IsectParam
                        && temp.Angle == this.Angle
                        && temp.BothSides == this.BothSides;
                }
                return false;
            }

            /// <summary>
            /// Overriden. 
            /// </summary>
            /// <returns></returns>
            public override int GetHashCode()
            {
                return Tuple.Create<Guid, double, double, double, bool>(this.ObjId, this.IsectParam, this.Length, this.Angle, this.BothSides).GetHashCode();
            }
        }

        private class ConstructionLineNodeProperty : NodePropertyCollection
        {
            internal ConstructionLineNodeProperty()
            {
                var constrCategory = I18n.Tr("Construction");
                TranslateProperty("Angle", I18n.Tr("Angle"), constrCategory);
                TranslateProperty("Length", I18n.Tr("Length"), constrCategory);
            }

            private ConstructionLineNode GetConstructionNode()
            {
                // Getters show the first selected node's value. Setters apply to every selected
                // node.
                return Nodes[0] as ConstructionLineNode;
            }

            [Category("Construction"), DisplayName("Angle")]
            public double Angle
            {
                get => GetConstructionNode().Angle;
                set
                {
                    // A snapshot is stored before the change so that the edit across all selected
                    // nodes can be undone.
                    StoreSnapshots();
                    foreach (DependantNode node in Nodes)
                    {
                        (node as ConstructionLineNode).Angle = value;
                    }
                }
            }

            [Category("Construction"), DisplayName("Length")]
            public double Length
            {
                get => GetConstructionNode().Length;
                set
                {
                    // The Length setter on each node ignores non-positive values, so an invalid
                    // entry leaves every node unchanged.
                    StoreSnapshots();
                    foreach (DependantNode node in Nodes)
                    {
                        (node as ConstructionLineNode).Length = value;
                    }
                }
            }
        }
    }
}
