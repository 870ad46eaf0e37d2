/*
 * Represents a named grading center: a point in the XY plane, optionally backed by a document
 * point object. Its graded position for a target size comes from its master center or from a grade
 * margin curve. Masters form a chain of names ending at the upper or sole root. GetAllMasters and
 * GetSortedMasters walk that chain through the processor, while SetMasterCenter and
 * SetGradeLikeMargin refuse changes that would make a center depend on itself. Read and Write
 * persist fields in blocks gated by archive version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace IxdeTo.Grade
{
    [DebuggerDisplay("Name = {m_name}")]
    public class GradeCenter
    {
        public static readonly string CenterPrefix = "GC_";
        public static readonly string AoECenterPrefix = "GC_AREA_";
        public static readonly string UpperCenterName = CenterPrefix + "UP";
        public static readonly string SoleCenterName = CenterPrefix + "SL";

        /// <summary>
        /// Null or empty means the upper root; see MasterCenterName.
        /// </summary>
        protected string m_masterCenterName;
        Guid m_pointId;
        Point3d m_actualPosition;
        /// <summary>
        /// Increments per size name; sizes absent here read as zero through GetIncrementForSize.
        /// </summary>
        protected Dictionary<string, Vector2d> m_increments = new Dictionary<string, Vector2d>();
        string m_name;

        public Guid PointId
        {
            get { return m_pointId; }
            internal set { m_pointId = value; }
        }
        public Point3d Position
        {
            get { return m_actualPosition; }
            set 
            { 
                m_actualPosition = value;
                // Z is always flattened to 0, so every center lies in the XY plane.
                m_actualPosition.Z = 0.0;
            }
        }
        internal Dictionary<string, Vector2d> OverrideIncrements => m_increments;
        public bool IsOverride { get; set; }
        public string Name => m_name;

        /// <summary>
        /// Only the two root centers are translated; other names are shown as stored.
        /// </summary>
        public string LocalizedName
        {
            get
            {
                if (m_name == UpperCenterName)
                    return I18n.Tr("GC_Upper");
                if (m_name == SoleCenterName)
                    return I18n.Tr("GC_Sole");
                return m_name;
            }
        }
        public string GradeLike { get; protected set; }
        public string MasterCenterName
        {
            get
            {
                // The getter itself writes the upper root into an empty field, so a center without
                // a master follows the upper center.
                if( string.IsNullOrEmpty(m_masterCenterName))
                {
                    m_masterCenterName = UpperCenterName;
                }
                return m_masterCenterName;
            }
        }
        
        public Color Color { get; internal set; }
        public bool IsVisible { get; internal set; } = true;
        public Point2d SampleSizeDimension { get; set; } = Point2d.Unset;
        public Point2d Increment { get; set; } = Point2d.Unset;

        public Guid GradeMarginCurve { get; private set; } = Guid.Empty;

        /// <summary>
        /// The sole center becomes its own master, which ends chain walks at it; other names start
        /// without a master and fall back to the upper root.
        /// </summary>
        internal GradeCenter(string name, PointObject ptObj)
        {
            m_name = name;
            if( ptObj != null)
            {
                m_pointId = ptObj.Id;
                this.Position = ptObj.PointGeometry.Location;
            }
            if (name == SoleCenterName)
                m_masterCenterName = SoleCenterName;
        }

        public GradeCenter()
        { }

        /// <summary>
        /// Adds a point object, registers the new center with the processor, and registers a point
        /// node only if that node evaluates for the empty size. The center is returned and stays in
        /// the processor either way.
        /// </summary>
        public static GradeCenter Create(string name, Point3d position, RhinoDoc doc)
        {
            Guid ptId = doc.Objects.AddPoint(position);
            PointObject ptObj = Utility.FindObject(doc, ptId) as PointObject;
            GradeProcessor proc = GradeProcessor.FromDoc(doc);
            GradeCenter center = new GradeCenter(name, ptObj);
            proc.AddCenter(center);

            GradePointNode node = GradePointNode.CreateFromCenter(center, doc);
            bool rc = node.EvaluateNode("");
            if (rc)
                NodeRegistry.RegisterNode(node, true);
            return center;
        }

        #region Point grading
        /// <summary>
        /// Root centers never move. With a margin curve, the center keeps its offset from the
        /// closest point on the base curve and is placed at the same parameter on the target-size
        /// curve. Otherwise it is moved by its master's graded displacement and then scaled about
        /// the master's graded position.
        /// </summary>
        public virtual Point3d GetGradedPosition(GradeProcessor proc, string targetSize, bool? isUpper = null)
        {
            if (m_name == UpperCenterName || m_name == SoleCenterName)
                return this.Position;

            if (GradeMarginCurve != Guid.Empty)
            {
                PatternNode node = NodeRegistry.Get(proc.DocId, GradeMarginCurve);
                if (node != null && node.IsValid)
                {
                    Curve crv = node.GetCachedCurve("");
                    double t = 0;
                    if (crv != null && crv.ClosestPoint(this.Position, out t))
                    {
                        Point3d p = crv.PointAt(t);
                        Vector3d v = this.Position - p;
                        Curve targetCrv = node.GetPureCachedCurve(targetSize);
                        return targetCrv.PointAt(t) + v;
                    }
                }                
            }

            // Unless the caller decides, the processor says whether this center is upper-related;
            // the answer picks which master is looked up and which factors apply.
            bool upper = isUpper.HasValue ? isUpper.Value : proc.IsUpperRelated(this);

            GradeCenter master = proc.GetCenter(MasterCenterName, upper);

            // A missing master leaves the center ungraded.
            if (master == null)
                return Position;

            var scales = proc.GetScaleFactor(upper, targetSize, master, AnchorMode.AnchorXY, 1.0);
            var pt = this.Position;

            // Recursive: the master first resolves its own graded position, down to a root, which
            // returns its ungraded position.
            Point3d scalePt = master.GetGradedPosition(proc, targetSize);
            Plane plane = new Plane(scalePt, new Vector3d(0, 0, 1));
            Vector3d vector = scalePt - master.Position;
            Point3d realPt = pt + vector;

            // Example: master at (0,0) graded to (1,0), this center at (10,0), scales (1.1, 1).
            // The point is shifted to (11,0), then scaled about (1,0) to (12,0); the zero Z factor
            // flattens it.
            return Transform.Scale(plane, scales.X, scales.Y, 0) * realPt;
        }
        #endregion

        public Plane GetScalePlane()
        {
            return new Plane(this.Position, Vector3d.ZAxis);
        }

        /// <summary>
        /// Collects master names from the direct master up the chain, leaving out the roots. The
        /// walk stops at a name the processor cannot resolve, and that name is still included.
        /// </summary>
        public HashSet<string> GetAllMasters(GradeProcessor proc)
        {
            HashSet<string> set = new HashSet<string>();
            string current = MasterCenterName;
            while (current != UpperCenterName && current != SoleCenterName)
            {
                set.Add(current); ;
                var master = proc.GetCenter(current);
                if (master == null)
                    break;
                current = master.MasterCenterName;
            }

            return set;
        }

        /// <summary>
        /// Same walk as GetAllMasters, but pushed onto a stack topped with a root, so popping gives
        /// the root first and the direct master last. A walk that stops on an unresolved name is
        /// topped with the sole root.
        /// </summary>
        public Stack<string> GetSortedMasters(GradeProcessor proc)
        {
            Stack<string> set = new Stack<string>();
            string current = MasterCenterName;
            while (current != UpperCenterName && current != SoleCenterName)
            {
                set.Push(current); ;
                var master = proc.GetCenter(current);
                if (master == null)
                    break;
                current = master.MasterCenterName;
            }
            if (current == UpperCenterName)
                set.Push(UpperCenterName);
            else
                set.Push(SoleCenterName);

            return set;
        }

        #region GradeLike margin
        /// <summary>
        /// Sets the graded position of this center to be placed on
        /// the specified curve.
        /// </summary>
        public bool SetGradeLikeMargin(GradeProcessor proc, BaseCurveNode baseCurve)
        {        
            // Check for circular dependency
            var anchorRule = baseCurve.AnchorRule;
            // Refuses when the curve's rule already depends, through masters, curves or
            // intersection parents, on the curve itself or on this center, since grading from it
            // would form a loop. The center set starts with this center's own masters.
            HashSet<Guid> curveDependencies = new HashSet<Guid>();
            HashSet<string> centerDependencies = GetAllMasters(proc);
            anchorRule.GetMasterCurves(proc, curveDependencies, centerDependencies);
            if (curveDependencies.Contains(baseCurve.RhinoId))
                return false;
            if (centerDependencies.Contains(this.Name))
                return false;

            // In GetGradedPosition the margin takes precedence over the master; the master name is
            // kept.
            this.GradeMarginCurve = baseCurve.RhinoId;
            return true;
        }

        public void RemoveGradeLikeMargin()
        {
            GradeMarginCurve = Guid.Empty;
        }
        #endregion

        /// <summary>
        /// Root centers cannot change master, and no center can be its own master. Picking a root
        /// always succeeds. Any other target must exist and must not reach this center through its
        /// chain, its intersection parents or its margin curve rule. Each success clears the margin
        /// curve.
        /// </summary>
        public virtual bool SetMasterCenter(RhinoDoc doc, string value)
        {
            if (this.Name == UpperCenterName || this.Name == SoleCenterName)
                return false;

            var proc = GradeProcessor.FromDoc(doc);
            if (value == Name)
                return false;
            if (value == SoleCenterName || value == UpperCenterName)
            {
                m_masterCenterName = value;
                GradeMarginCurve = Guid.Empty;
                return true;
            }
            var center = proc.GetCenter(value);
            if (center == null)
                return false;
            // This center should not already have this center as a master
            HashSet<string> centerDependencies = center.GetAllMasters(proc);
            if (centerDependencies.Contains(Name))
                return false;

            // Check for circular dependencies
            HashSet<Guid> curveDependencies = new HashSet<Guid>();
            // Reset so the checks below cover only what is reached through intersection parents
            // and the margin curve rule; the chain itself was checked above.
            centerDependencies = new HashSet<string>();

            if (center is IntersectionGradeCenter ic)
                ic.CheckMastersOnParents(proc, curveDependencies, centerDependencies);

            if (center.GradeMarginCurve != Guid.Empty)
            {
                var baseCurve = NodeRegistry.Get(doc, center.GradeMarginCurve) as BaseCurveNode;
                if (baseCurve != null)
                    baseCurve.AnchorRule.GetMasterCurves(proc, curveDependencies, centerDependencies);
            }

            if (centerDependencies.Contains(Name))
                return false;

            m_masterCenterName = value;
            GradeMarginCurve = Guid.Empty;
            return true;
        }

        #region Import/Export
        /// <summary>
        /// Writes fields in version-gated blocks, in the order Read expects; a higher version also
        /// writes every earlier block.
        /// </summary>
        internal void Write(IOutputArchive archive, int version, GradeProcessor proc)
        {
            archive.WriteString(m_name);
            archive.WritePoint3d(Position);
            if (version >= (int)Persistency.Version2018R0)
            {
                // Read consumes this flag and ignores it.
                archive.WriteBool(false);
                archive.WriteInt(m_increments.Count);
                foreach (var kv in m_increments)
                {
                    archive.WriteString(kv.Key);
                    archive.WriteVector2d(kv.Value);
                }
            }
            if (version >= (int)Persistency.Version2018R1)
            {
                // A master name the processor cannot resolve is written as the upper root name
                // instead.
                if (proc.GetCenter(MasterCenterName) != null)
                    archive.WriteString(MasterCenterName);
                else
                    archive.WriteString(UpperCenterName);
                archive.WritePoint2d(SampleSizeDimension);
                archive.WritePoint2d(Increment);
                archive.WriteBool(IsOverride);
                if (GradeLike != null)
                    archive.WriteString(GradeLike);
                else
                    archive.WriteString("");
            }
            if (version >= (int)Persistency.Version2019R1)
            {
                archive.WriteGuid(m_pointId);
                archive.WriteBool(this.IsVisible);
            }
            if( version >= (int)Persistency.Version2020R2a)
            {
                archive.WriteGuid(GradeMarginCurve);
            }
        }

        /// <summary>
        /// Renames this center to the sole root and makes it its own master, so chain walks end at
        /// it.
        /// </summary>
        internal void PromoteToSole()
        {
            m_name = SoleCenterName;
            m_masterCenterName = m_name;
        }

        internal void Read(IInputArchive archive, int version)
        {
            m_name = archive.ReadString();
            this.Position = archive.ReadPoint3d();
            if (version >= (int)Persistency.Version2018R0)
            {
                archive.ReadBool();
                m_increments.Clear();
                int numInc = archive.ReadInt();
                for (int i = 0; i < numInc; i++)
                {
                    string s = archive.ReadString();
                    Vector2d v = archive.ReadVector2d();
                    m_increments.Add(s, v);
                }
            }
            if( version >= (int)Persistency.Version2018R1)
            {
                m_masterCenterName = archive.ReadString();
                SampleSizeDimension = archive.ReadPoint2d();
                Increment = archive.ReadPoint2d();
                IsOverride = archive.ReadBool();
                GradeLike = archive.ReadString();
            }
            if(version >= (int)Persistency.Version2019R1)
            {
                m_pointId = archive.ReadGuid();
                IsVisible = archive.ReadBool();
            }
            if (version >= (int)Persistency.Version2020R2a)
            {
                GradeMarginCurve = archive.ReadGuid();
            }

            // Roots are made their own masters, whatever master name the archive held.
            if (m_name == SoleCenterName)
                m_masterCenterName = SoleCenterName;
            else if (m_name == UpperCenterName)
                m_masterCenterName = UpperCenterName;
        }
        #endregion
        /// <summary>
        /// Offset from the point to the label's anchor, in model coordinates.
        /// </summary>
        private static readonly Vector3d OffsetVector = new Vector3d(2, 2, 0);

        public void ReassignPointId(Guid newGuid)
        {
            this.PointId = newGuid;
        }

        /// <summary>
        /// Draws a leader from the label anchor to the point, then the point, then the name as 2D
        /// text at the anchor; point and text sizes go through Utility.ScalePixels.
        /// </summary>
        public static void Draw(DisplayPipeline display, Point3d position, string name, Color color)
        {
            Point3d start = position + OffsetVector;
            display.DrawLine(start, position, color);
            display.DrawPoint(position, PointStyle.ActivePoint, Utility.ScalePixels(2), color);
            display.Draw2dText(name, color, start, false, Utility.ScalePixels(14), "Arial Black");
        }

        public static void Draw(DisplayPipeline display, GradeCenter center)
        {
            Draw(display, center.Position, center.Name, center.Color);
        }

        public Vector2d GetIncrementForSize(string name)
        {
            if (m_increments.ContainsKey(name))
                return m_increments[name];
            return Vector2d.Zero;
        }

        public void SetIncrementForSize(string name, double x, double y)
        {
            // Overwrites any increment already stored for that size.
            m_increments[name] = new Vector2d(x, y);
        }

        /// <summary>
        /// An empty name clears the setting. A non-empty name is stored only if the processor's
        /// table has a group with that name, otherwise false is returned.
        /// </summary>
        public bool SetGradeLike(GradeProcessor proc, string gradeLike)
        {
            if (string.IsNullOrEmpty(gradeLike))
            {
                GradeLike = "";
                return true;
            }
            int index = proc.Table.Groups.FindIndex(x => { return x.Name == gradeLike; });
            if (index == -1)
                return false;

            GradeLike = gradeLike;
            return true;
        }

        private Point3d GetGradeLikeMarginPoint(GradeProcessor proc)
        {
            if (GradeMarginCurve == Guid.Empty)
                return Point3d.Unset;

            // Returns an unset point when the node is missing or has no cached curve.
            PatternNode node = NodeRegistry.Get(proc.DocId, GradeMarginCurve);
            Curve crv = node?.GetCachedCurve("");
            if (crv == null)
                return Point3d.Unset;
            double t = 0;
            if (crv.ClosestPoint(Position, out t))
                return crv.PointAt(t);
            return Point3d.Origin;
        }

        /// <summary>
        /// Intersection centers draw nothing here. Other centers get an azure dotted arrow pointing
        /// at them, from their margin-curve point when a margin is set and from their master's
        /// position otherwise; nothing is drawn if that starting point cannot be found.
        /// </summary>
        public static void DrawRelations(DisplayPipeline display, GradeProcessor proc, GradeCenter center)
        {
            if (center is IntersectionGradeCenter)
                return;

            if (center.GradeMarginCurve != Guid.Empty)
            {
                Point3d pt = center.GetGradeLikeMarginPoint(proc);
                if (!pt.IsValid)
                    return;
                Line l = new Line(pt, center.Position);
                display.DrawDottedLine(l, Color.Azure);
                display.DrawArrowHead(l.To, l.Direction, Color.Azure, 20, 0);
            }
            else
            {
                var parent = proc.GetCenter(center.MasterCenterName);
                if (parent == null)
                    return;
                Line l = new Line(parent.Position, center.Position);

                display.DrawDottedLine(l, Color.Azure);
                display.DrawArrowHead(l.To, l.Direction, Color.Azure, 20, 0);
            }
        }
    }
}
