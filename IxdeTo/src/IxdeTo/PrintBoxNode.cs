/*
 * Places a labelled outline box near a parent pattern curve and produces the lines of text the box
 * shows. The box position is a point on the parent curve at a normalized parameter, plus a
 * Distance offset. For graded sizes, the anchor point and the offset are recomputed per size and
 * cached in two dictionaries, which are cleared whenever the reference size is built again.
 * EvaluateNode turns the result into a Rhino curve, adding it on the first run and replacing it
 * afterwards, then evaluates the children. CreateText builds the label lines from the Print flags,
 * and Write and Read persist the settings in one fixed order.
 */
using IxdeTo.Grade;
using IxdeTo.Parts;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxdeTo
{
    public class PrintBoxNode : DependantNode
    {
        /// <summary>
        /// Base height and width in millimetres; Height and Width multiply them by ScaleFactor and
        /// convert to model units. With ScaleFactor 2 in a millimetre model the box is 5 by 50; in
        /// a centimetre model the unit scale is 0.1, giving 0.5 by 5.
        /// </summary>
        private const double m_height = 2.5;
        private const double m_width = 25;
        public double Height { get { return m_height * ScaleFactor * Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Millimeters, GetDoc().ModelUnitSystem); } }
        public double Width { get { return m_width * ScaleFactor * Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Millimeters, GetDoc().ModelUnitSystem); } }
        /// <summary>
        /// Scales only the outer box; the marker offsets in CreateRectangles are not multiplied by
        /// it.
        /// </summary>
        public int ScaleFactor { get; set; } = 2;
        /// <summary>
        /// Normalized position along the parent curve, 0 at its start and 1 at its end, mapped to
        /// the real parameter through Domain.ParameterAt. The setter clamps, so 1.4 is stored as 1.
        /// </summary>
        private double m_normalizedAnchorPointParam = 0;
        public double AnchorPointParam
        {
            get => m_normalizedAnchorPointParam;
            set
            {
                m_normalizedAnchorPointParam = Rhino.RhinoMath.Clamp(value, 0, 1);
            }
        }
        /// <summary>
        /// Offset from the anchor point to the bottom-left corner of the box, in model units.
        /// GetDistance may shorten the stored value in place.
        /// </summary>
        private Vector3d m_distance = new Vector3d(0, 0, 0);
        public Vector3d Distance
        {
            get => m_distance;
            set
            {
                m_distance = value;
            }
        }
        public double Rotation { get; set; }
        public bool PrintModelName { get; set; }
        public bool PrintPartName { get; set; }
        public bool PrintSize { get; set; }
        public bool PrintArea { get; set; }
        public bool PrintPeripheral { get; set; }
        public bool PrintDate { get; set; }

        //cached values
        protected Dictionary<string, Point3d> m_anchorPt = new Dictionary<string, Point3d>();
        /// <summary>
        /// This cache and m_anchorPt hold, per size name, the scaled offsets and the anchor points
        /// (without stacking offset). Only CreateGeometry for the reference size clears them, so
        /// changes to AnchorPointParam or Distance do not reach graded sizes until then.
        /// </summary>
        protected Dictionary<string, Vector3d> m_distanceSize = new Dictionary<string, Vector3d>();

        public PrintBoxNode() : base(null)
        {
        }
        internal PrintBoxNode(Rhino.RhinoDoc doc) : base(doc)
        {
        }

        /// <summary>
        /// Creates the node in the parent's document and attaches it as a child; it has no Rhino
        /// object until EvaluateNode runs.
        /// </summary>
        public static PrintBoxNode Create(PatternNode parent)
        {
            var docSrc = parent.GetDoc();
            var node = new PrintBoxNode(docSrc);
            parent.AddChild(node);
            return node;
        }
        /// <summary>
        /// Fails if the parent Rhino object or its node is missing, or if no geometry is built. The
        /// first run adds a new curve with default attributes; later runs replace the existing
        /// curve. Children are evaluated last, so they see the updated box.
        /// </summary>
        public override bool EvaluateNode(string size = "")
        {
            var docSrc = GetDoc();
            var parent = Utility.FindObject(docSrc, ParentObjectId);
            if (parent == null)
            {
                Logger.Error("Cannot find parent obj");
                return false;
            }
            var node = NodeRegistry.AcquireNode(docSrc, parent);
            if (node == null)
            {
                Logger.Error("Cannot retrieve parent node for print box");
                return false;
            }

            Curve curve = CreateGeometry(size);
            var rhinoObj = Utility.FindObject(docSrc, RhinoId);
            if (curve != null)
            {
                if (RhinoId != Guid.Empty && rhinoObj != null)
                {
                    ReplaceCurve(docSrc, RhinoId, curve, size);
                }
                else
                {

                    // Keeps the previous id, possibly Guid.Empty, before AddCurve overwrites
                    // RhinoId, so the parent's entry for this child can be switched to the new
                    // object.
                    var parentId = RhinoId;
                    ObjectAttributes attr = docSrc.CreateDefaultAttributes();
                    attr.Name = GenerateName();
                    attr.ColorSource = ObjectColorSource.ColorFromObject;
                    attr.ObjectColor = GetDefaultNodeColor();
                    RhinoId = AddCurve(docSrc, curve, attr, size);
                    node.ReplaceChild(this, parentId);
                }
            }
            else
            {
                return false;
            }
            EvaluateChildren(docSrc, size);
            return true;
        }
        /// <summary>
        /// GetAnchorPoint and GetDistance run before the size test because GetDistance clamps
        /// Distance as a side effect. For the reference size their results are otherwise unused:
        /// the caches are emptied and the box is rebuilt from AnchorPointParam and the clamped
        /// Distance. A graded size uses the per-size values. Returns null when the parent node is
        /// not registered.
        /// </summary>
        public Curve CreateGeometry(string size = "")
        {
            var node = NodeRegistry.Get(GetDoc(), ParentObjectId);
            if (node == null)
            {
                return null;
            }
            var anchorPt = GetAnchorPoint(size);
            var distance = GetDistance(size);
            if (string.IsNullOrEmpty(size))
            {
                m_anchorPt.Clear();
                m_distanceSize.Clear();
                return CreateGeometry(AnchorPointParam, Distance, Rotation);
            }
            return CreateGeometry(anchorPt, distance, Rotation);
        }

        /// <summary>
        /// The point is taken on the parent geometry at this node's AnchorPointParam, then shifted
        /// by distance.
        /// </summary>
        public Curve CreateGeometry(double anchorPar, Vector3d distance, double rotation = 0)
        {            
            Curve refCrv = GetParentGeometry();
            var anchorPt = refCrv.PointAt(refCrv.Domain.ParameterAt(AnchorPointParam)) + distance;
            return CreateRectangles(anchorPt, rotation);
        }
        public Curve CreateGeometry(Point3d anchorPt, Vector3d distance, double rotation = 0)
        {
            var anchor = anchorPt + distance;
            return CreateRectangles(anchor, rotation);
        }
        /// <summary>
        /// Builds one degree-1 curve: the box outline counter-clockwise from position, then a small
        /// triangle hanging from the top-left corner (base 2 mm below it, 1.5 mm wide), then back
        /// down the left edge to close at position. With Height 5 mm, the triangle base lies 3 mm
        /// above the bottom. The whole curve is rotated about the Z axis through position, by
        /// rotation in radians.
        /// </summary>
        public Curve CreateRectangles(Point3d position, double rotation = 0)
        {
            var doc = GetDoc();
            var verticalOffset = 0.75 * Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Millimeters, doc.ModelUnitSystem);
            var top = 2 * Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Millimeters, doc.ModelUnitSystem);

            var curve = MathHelper.CreateInterpolatedCurve(new List<Point3d>() {
                position, //bottom-left corner
                new Point3d(position.X + Width, position.Y, 0), //bottom-right corner
                new Point3d(position.X + Width, position.Y + Height, 0), //top-right corner
                new Point3d(position.X, position.Y + Height, 0), //top-left corner
                new Point3d(position.X + verticalOffset, position.Y + Height - top, 0),
                new Point3d(position.X - verticalOffset, position.Y + Height - top, 0),
                new Point3d(position.X, position.Y + Height, 0), //top-left corner
                position }, 1, CurveKnotStyle.Uniform);
            curve.Rotate(rotation, Vector3d.ZAxis, position);
            return curve;
        }
        /// <summary>
        /// For the reference size, the anchor is read straight from the parent geometry. For other
        /// sizes, a cached value is returned when present, with the stack offset added only on
        /// return, so the cache itself stays unstacked.
        /// </summary>
        public Point3d GetAnchorPoint(string targetSize = "", bool applyStacking = false)
        {
            if (string.IsNullOrEmpty(targetSize))
            {
                Curve parentCrv = GetParentGeometry(targetSize, applyStacking);
                return parentCrv.PointAt(parentCrv.Domain.ParameterAt(AnchorPointParam));
            }
            GradeProcessor proc = GradeProcessor.FromDocId(DocId);
            if (m_anchorPt.ContainsKey(targetSize))
            {
                Vector3d vec = Vector3d.Zero;
                if (applyStacking && proc != null)
                {
                    vec = proc.GetStackOffset(targetSize);
                }
                return m_anchorPt[targetSize] + vec;
            }
            var parent = NodeRegistry.Get(DocId, ParentObjectId);
            // A parent that is not a boundary is evaluated at the same normalized parameter on its
            // size curve; this result is not cached.
            if (parent is not BoundaryNode boundary)
            {
                Curve curve = parent.GetPureCachedCurve(targetSize, applyStacking);
                return curve.PointAt(curve.Domain.ParameterAt(AnchorPointParam));
            }
            //the anchor pt is on the boundary
            Curve parentCurve = boundary.GetCachedCurve("");
            //the anchor point of the grade0 boundary
            Point3d anchorPointRefSize = parentCurve.PointAt(parentCurve.Domain.ParameterAt(AnchorPointParam));
            //if the target size is grade0 or invalid we don't need to grade
            if (string.IsNullOrEmpty(targetSize) || proc.Table.SampleSizeName == targetSize)
            {
                return anchorPointRefSize;
            }
            //we need to grade the anchor pt
            double param = 0;
            // For a boundary, the reference anchor is located on the part segment that contains
            // it. That segment's own curve parameter is then evaluated on its target-size curve,
            // instead of reusing the normalized parameter on the graded boundary. If no segment
            // contains the point, the normalized parameter on the parent geometry is used,
            // uncached.
            PatternNode hittedPart = boundary.GetNodeForPoint(anchorPointRefSize, out param);
            if (hittedPart == null)
            {
                Curve parentCrv = GetParentGeometry(targetSize, applyStacking);
                return parentCrv.PointAt(parentCrv.Domain.ParameterAt(AnchorPointParam));
            }
            //get the target size location of the sampled point
            Point3d anchorTargetSize = hittedPart.GetPureCachedCurve(targetSize).PointAt(param);
            //cache the data size
            m_anchorPt.Add(targetSize, anchorTargetSize);

            if (applyStacking && proc != null)
            {
                anchorTargetSize += proc.GetStackOffset(targetSize);
            }
            return anchorTargetSize;
        }
        /// <summary>
        /// Returns Vector3d.Unset when the parent node or its reference curve is missing. First,
        /// the stored Distance is limited to 1.5 times the diagonal of the parent's bounding box,
        /// keeping its direction. With a diagonal of 200, a Distance of (0, 400, 0) becomes (0,
        /// 300, 0) and stays so.
        /// </summary>
        public Vector3d GetDistance(string targetSize = "")
        {
            var doc = GetDoc();
            var parent = NodeRegistry.Get(doc, ParentObjectId);
            if (parent == null)
            {
                return Vector3d.Unset;
            }
            Vector3d dist = Distance;
            var parentCurve = parent.GetCachedCurve("");
            var parentDiag = parentCurve?.GetBoundingBox(false).Diagonal.Length * 1.5;
            if (!parentDiag.HasValue)
            {
                return Vector3d.Unset;
            }
            //check if the distance exceed the maximum allowed
            if (dist.Length > parentDiag.Value)
            {
                Vector3d normDist = new Vector3d(dist);
                normDist.Unitize();
                Distance = normDist * parentDiag.Value;
            }
            //if no size is required return the ref distance
            if (string.IsNullOrEmpty(targetSize))
            {
                return m_distance;
            }
            if (m_distanceSize.ContainsKey(targetSize))
            {
                return m_distanceSize[targetSize];
            }
            // The offset for a size is scaled about the upper centre, or about the sole centre for
            // a parent that is not upper when one exists. X and Y are scaled separately and Z is
            // dropped: Distance (10, 4, 0) with factors (1.05, 0.98) gives (10.5, 3.92, 0), cached
            // under the size name.
            var proc = GradeProcessor.FromDoc(doc);
            var global = proc.UpperCenter;
            if(!parent.IsUpper && proc.SoleCenter != null)
            {
                global = proc.SoleCenter;
            }
            Point2d scaleFact = proc.GetScaleFactor(true, targetSize, global);
            Vector3d retVal = new Vector3d(Distance.X * scaleFact.X, Distance.Y * scaleFact.Y, 0);
            m_distanceSize.Add(targetSize, retVal);
            return retVal;
        }
        /// <summary>
        /// Lines appear in a fixed order: model file name without extension, part name, size, area,
        /// perimeter, date, each only when its flag is set.
        /// </summary>
        public string[] CreateText(string partName, string targetSize = "")
        {            
            var doc = GetDoc();
            PartManager parts = PartManager.AcquireFromDoc(doc);
            var proc = GradeProcessor.FromDoc(doc);
            List<string> ret = new List<string>();
            string metricUnit = GetDoc().GetUnitSystemName(true, false, false, true);
            if (PrintModelName)
            {
                ret.Add(System.IO.Path.GetFileNameWithoutExtension(doc.Name));
            }
            if (PrintPartName)
            {
                ret.Add(partName);
            }
            var part = parts.Get(partName) as PatternPart;
            // The size line needs a valid grading table; an empty targetSize means the sample
            // size.
            if (PrintSize && proc.IsTableValid(false))
            {
                //if target size is empty use the size of the sample
                var size = string.IsNullOrEmpty(targetSize) ? proc.Table.SampleSizeName : targetSize;

                // A grade group is chosen either by the group name the part grades like, or as the
                // part's only grading group; with none or several, the plain size name is written.
                // With a group, the line holds the group's range for the size followed by the size
                // in parentheses.
                if (NodeSettings.ShowGradeGroupRangeInPrintBox)
                {
                    //collect the grade groups acting of this part
                    string groupName = "";
                    GradeGroup gradeGroup = null;
                    if (part.IsGradingLikeGroup(out groupName))
                    {
                        //get the group from the group name
                        gradeGroup = proc.Table.Groups.Find((g) => g.Name == groupName);
                    }
                    else
                    {
                        var groups = part.GetGradingGroups();
                        if (groups.Count == 1)
                        {
                            var arr = new List<GradeGroup>(groups);
                            gradeGroup = arr[0];
                        }
                    }
                    if (gradeGroup != null)
                    {
                        Dictionary<string, string> groupRange = gradeGroup.GetGroupSetRanges(proc);
                        ret.Add($"{groupRange[size]} ({size})");
                    }
                    else
                    {
                        ret.Add(size);
                    }
                }
                else
                {
                    ret.Add(size);
                }
            }
            if (PrintArea)
            {
                // Values use three decimals with invariant formatting; the area gets the model
                // unit name followed by "2".
                string area = part.GetArea(targetSize).ToInvariantString("F3") + metricUnit + "2";
                ret.Add(area);
            }
            if (PrintPeripheral)
            {
                string perimeter = part.GetPeripheral(targetSize).ToInvariantString("F3") + metricUnit;
                ret.Add(perimeter);
            }
            if (PrintDate)
            {
                // Uses the local time at the moment the text is built, formatted by the current
                // culture.
                ret.Add(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString());
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Refuses a part that does not contain the parent node, logging a warning; with no
        /// registered parent, the check is skipped.
        /// </summary>
        internal override bool AddPartName(string partName)
        {
            var dummy = GetPartNames();
            var parentNode = NodeRegistry.Get(DocId, ParentObjectId);
            if(parentNode != null && !parentNode.BelongToPart(partName))
            {
                Logger.Warning("Trying to add a printbox to a part which doesn't contain its parent");
                return false;
            }
            
            return base.AddPartName(partName);
        }

        /// <summary>
        /// Adds nothing to the ancestor list.
        /// </summary>
        protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
        {
            return;
        }

        /// <summary>
        /// Moves the box only when both nodes have part names and the new ancestor includes this
        /// node's first part name; otherwise it returns false and changes nothing. The anchor is
        /// read before and after the move, and the shift is subtracted from Distance so the box
        /// keeps its place. For example, an anchor moving from (10, 0) to (12, 3) turns Distance
        /// (5, 5) into (3, 2), and both sums give (15, 5).
        /// </summary>
        protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
        {
            var oldNames = GetPartNames();
            if(oldNames == null || oldNames.Length == 0)
            {
                return false;
            }
            var newNames = newAncestor.GetPartNames();
            if (newNames == null || newNames.Length == 0)
            {
                return false;
            }
            var expectedOldName = oldNames[0];
            var anchorRef = GetAnchorPoint("", false);
            if (!Utility.ArrayContains(newNames, expectedOldName))
            {
                return false;
            }

            oldAncestor.RemoveDependent(this);
            newAncestor.AddChild(this);
            var anchor = GetAnchorPoint("", false);
            var offset = new Vector3d(anchor - anchorRef);
            Distance -= offset;
            return true;
        }

        /// <summary>
        /// The field order here must match Read exactly.
        /// </summary>
        protected internal override void Write(IOutputArchive archive, uint version)
        {
            base.Write(archive, version);
            archive.WriteInt(ScaleFactor);

            archive.WriteDouble(AnchorPointParam);
            archive.WriteDouble(Rotation);
            archive.WriteVector3d(Distance);
            archive.WriteBool(PrintModelName);
            archive.WriteBool(PrintPartName);
            archive.WriteBool(PrintSize);
            archive.WriteBool(PrintArea);
            archive.WriteBool(PrintPeripheral);
            archive.WriteBool(PrintDate);
        }

        protected internal override void Read(IInputArchive archive, uint version)
        {
            base.Read(archive, version);
            {
                ScaleFactor = archive.ReadInt();
            }
            {
                // Assigning through the setter clamps the stored parameter to 0..1.
                AnchorPointParam = archive.ReadDouble();
                Rotation = archive.ReadDouble();
                Distance = archive.ReadVector3d();
                PrintModelName = archive.ReadBool();
                PrintPartName = archive.ReadBool();
                PrintSize = archive.ReadBool();
                PrintArea = archive.ReadBool();
                PrintPeripheral = archive.ReadBool();
                PrintDate = archive.ReadBool();
            }
        }
        /// <summary>
        /// The progressive number is assigned on first use and reused for every later name.
        /// </summary>
        protected internal override string GenerateName()
        {
            if (ProgressiveId == -1)
            {
                SetProgressiveId();
            }
            return I18n.Tr("printbox") + " (" + ProgressiveId + ")";
        }

        protected override System.Drawing.Color ExtractNodeColor()
        {
            return NodeSettings.PrintBoxColor;
        }
        public override Curve GetFullCurve()
        {
           return null;
        }

        /// <summary>
        /// Builds a new node under the same parent through Create and copies the position and print
        /// settings; the copy has no Rhino object until it is evaluated.
        /// </summary>
        protected override DependantNode CloneNode()
        {
            var parentNode = NodeRegistry.Get(DocId, ParentObjectId);
            var printBox = PrintBoxNode.Create(parentNode);
            printBox.AnchorPointParam = AnchorPointParam;
            printBox.Distance = Distance;
            printBox.Rotation = Rotation;
            printBox.PrintArea = PrintArea;
            printBox.PrintDate = PrintDate;
            printBox.PrintModelName = PrintModelName;
            printBox.PrintPartName = PrintPartName;
            printBox.PrintPeripheral = PrintPeripheral;
            printBox.PrintSize = PrintSize;
            return printBox;
        }
        /// <summary>
        /// Copies the same settings as CloneNode onto an existing node; the per-size caches are
        /// left as they are.
        /// </summary>
        public void CopyFrom(PrintBoxNode other)
        {
            AnchorPointParam = other.AnchorPointParam;
            Distance = other.Distance;
            Rotation = other.Rotation;
            PrintArea = other.PrintArea;
            PrintDate = other.PrintDate;
            PrintModelName = other.PrintModelName;
            PrintPartName = other.PrintPartName;
            PrintPeripheral = other.PrintPeripheral;
            PrintSize = other.PrintSize;

        }

        /// <summary>
        /// Contributes no preview curve but still reports success.
        /// </summary>
        protected internal override bool FillWithPreview(ref Dictionary<Guid, Curve> previewDict)
        {
            return true;
        }

        public override NodeSemantic GetNodeSemantic()
        {
            return NodeSemantic.PrintBox;
        }       

    }
}
