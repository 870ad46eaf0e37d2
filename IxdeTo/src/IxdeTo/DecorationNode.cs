using System;
using System.Collections.Generic;
using System.ComponentModel;
using Rhino;
using Rhino.Geometry;
using System.Drawing;

namespace IxdeTo
{
    /// <summary>
    /// Specialization class of MultiObject that is used to represent node that clone a given pattern and
    /// divide it in order to cover <see cref="MultiObjectNode.ParentObjectId"/> entirely. It permits also
    /// the scaling.
    /// </summary>
    /// <seealso cref="JPattern.MultiObjectNode" />
    public class DecorationNode : MultiObjectNode
    {
        /// <summary>
        /// Each entry is an ancestor reference to a source pattern. All of them are copied at every
        /// placement center.
        /// </summary>
        private List<AncestorRef> m_patternGeometries = new List<AncestorRef>();
        private double m_scaleX = 1.0;
        private double m_scaleY = 1.0;

        /// <summary>
        /// Creates an empty DecorationNode
        /// </summary>
        public DecorationNode() : base(null) { }

        /// <summary>
        /// Creates an instance of the class from <paramref name="doc"/> and a sort.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="DecorationSort"></param>
        public DecorationNode(RhinoDoc doc, MultiObjectNode.Sort DecorationSort) : base(doc)
        {
            Kind = DecorationSort;
        }

        /// <summary>
        /// Helper method for creating decoration node.
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="decorationSort"></param>
        /// <param name="patternIds"></param>
        /// <returns></returns>
        public static DecorationNode Create(PatternNode parent, MultiObjectNode.Sort decorationSort, List<Guid> patternIds)
        {
            DecorationNode newDNode = new DecorationNode(parent.GetDoc(), decorationSort);
            parent.AddChild(newDNode);
            newDNode.SetPatternId(patternIds);
            return newDNode;
        }

        /// <summary>
        /// Gets or sets scaling value on the X axis for geometry created from this node.
        /// </summary>
        [Persistent]
        public double ScaleX
        {
            get => m_scaleX;
            set
            {
                // Scales must be positive. Zero or negative values are ignored, and a mirror along
                // Y is done with FlipGeometry instead.
                if (value > 0.0)
                {
                    m_scaleX = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets scaling value on the Y axis for geometry created from this node.
        /// </summary>
        [Persistent]
        public double ScaleY
        {
            get => m_scaleY;
            set
            {
                if (value > 0.0)
                {
                    m_scaleY = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets whether Y axis has to be flipped to obtain another sort of scaling. This can
        /// be expecially useful in <see cref="ScaleY"/> negative which can't be permitted.
        /// (regarding the Y axis scaling)
        /// </summary>
        [Persistent]
        public bool FlipGeometry { get; set; }

        /// <summary>
        /// Gets ids of the patterns used to create this node.
        /// </summary>
        public List<Guid> GetPatternId()
        {
            List<Guid> ids = new List<Guid>();
            foreach (AncestorRef patternId in m_patternGeometries)
            {
                ids.Add(patternId.Get());
            }
            return ids;
        }

        internal void SetPatternId(List<Guid> value)
        {
            // Existing references are reused in place. Slots beyond the new count are set to empty
            // and then removed below, so the list ends with exactly the valid ids from value.
            for (int i = 0; i < m_patternGeometries.Count; i++)
            {
                // remove old dependency
                if (i < value.Count)
                {
                    m_patternGeometries[i].Set(value[i], this);
                }
                else
                {
                    m_patternGeometries[i].Set(Guid.Empty, this);
                }
            }

            // add extra-new patterns
            for (int i = m_patternGeometries.Count; i < value.Count; i++)
            {
                m_patternGeometries.Add(new AncestorRef(value[i], this));

            }

            // clean emptied ancestors
            m_patternGeometries.RemoveAll((x) => !x.Isvalid);
        }

        /// <summary>
        /// Overriden. Creates the geometry root and uses <see cref="CreateGeometry(Curve)"/>.
        /// </summary>
        /// <returns></returns>
        public override List<Curve> CreateGeometry(Curve targetCurve = null, string size = "")
        {
            if (targetCurve == null)
            {
                PatternNode node = NodeRegistry.Get(DocId, ParentObjectId);
                if (node == null)
                {
                    Logger.Error("Cannot retrieve parent node for decoration");
                    return new List<Curve>();
                }
                targetCurve = node.GetPureCachedCurve(size);
            }

            var patterns = new List<Curve>();
            foreach (var dependency in m_patternGeometries)
            {
                PatternNode node = NodeRegistry.Get(DocId, dependency.Get());
                if (node == null)
                {
                    Logger.Error("Cannot retrieve pattern node for decoration");
                    return new List<Curve>();
                }
                patterns.Add(node.GetPureCachedCurve(size));
            }
            return CreateGeometry(targetCurve, patterns, size);
        }

        /// <summary>
        /// pattern must contain at least one curve, because its first bounding box seeds the union.
        /// An empty list throws.
        /// </summary>
        private List<Curve> CreateGeometry(Curve target, List<Curve> pattern, string size = "")
        {
            // Create offset variant
            List<Point3d> centers = CreateOffsettedCenters(target, size);

            if (OffsetValue != 0.0)
            {
                // Only the first offset piece is kept. If the offset fails, the error is logged
                // and the unoffset target is used.
                Curve[] offsetted = target.Offset(Plane.WorldXY, OffsetValue, 0.01, CurveOffsetCornerStyle.Sharp);
                if (offsetted != null)
                {
                    target = offsetted[0];
                }
                else
                {
                    Logger.Error("Offset isn't possible");
                }
            }

            // get bbox of the pattern
            BoundingBox patternBbox = pattern[0].GetBoundingBox(false);
            for (int i = 1; i < pattern.Count; i++)
            {
                patternBbox.Union(pattern[i].GetBoundingBox(false));
            }
            // get center point of bbox
            Point3d center = patternBbox.Center;

            // move all patterm to the point where the bbox center is
            List<Curve> geometries = new List<Curve>();
            for (int k = 0; k < pattern.Count; k++)
            {
                foreach (Point3d point in centers)
                {
                    // The output is ordered pattern-major: all centers for pattern 0, then all for
                    // pattern 1, and so on. Preview ids rely on this order.
                    var curve = pattern[k].DuplicateCurve();

                    // move it to the desired point
                    Vector3d shift = point - center;
                    curve.Translate(shift);

                    // do the scaling too
                    Plane scalePlane = new Plane(point, Vector3d.ZAxis);
                    // A negative Y scale about the center mirrors the copy, which the ScaleY
                    // setter alone cannot do.
                    double scaleY = FlipGeometry ? -ScaleY : ScaleY;
                    var scaler = Transform.Scale(scalePlane, ScaleX, scaleY, 1.0);
                    curve.Transform(scaler);

                    // rotate accordingly to base curve
                    // since we can assume that target is planar, we can
                    // find its plane and estimate the rotation using its direction
                    double t;
                    target.ClosestPoint(point, out t, 0.1);
                    Vector3d tangent = target.TangentAt(t);
                    var dotX = tangent.Y;
                    var dotY = tangent.X;
                    // This is the signed angle of a unit tangent from the world X axis, found with
                    // acos(x) and the sign of y. For example, a tangent of (0, 1) gives +π/2 and
                    // (0, -1) gives -π/2.
                    var rotationAngle = System.Math.Sign(dotX) * Math.Acos(dotY);
                    curve.Rotate(rotationAngle, Vector3d.ZAxis, point);

                    geometries.Add(curve);
                }
            }
            return geometries;
        }

        /// <summary>
        /// Overritten. Additionally changes all sorrounding curves id.
        /// </summary>
        /// <returns></returns>
        public override bool EvaluateNode(string size = "")
        {
            // If the base evaluation recreated the document object, every pattern source still
            // refers to the old id and must be updated.
            Guid oldId = RhinoId;
            bool res = base.EvaluateNode(size);
            if (res && oldId != RhinoId)
            {
                // update references of dependent curves
                foreach (var dependency in m_patternGeometries)
                {
                    PatternNode node = NodeRegistry.Get(DocId, dependency.Get());
                    if (node != null)
                    {
                        node.ReplaceDependent(this, oldId);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Overriden.
        /// </summary>
        /// <returns></returns>
        protected override Color ExtractNodeColor()
        {
            return NodeSettings.DecorationColor;
        }

        /// <summary>
        /// Overritten, creates a name using <see cref="ProgressiveId"/>
        /// </summary>
        /// <returns></returns>
        protected internal override string GenerateName()
        {
            // The progressive id is assigned on first use, so names stay stable once they are
            // given.
            if (ProgressiveId == -1)
            {
                SetProgressiveId();
            }
            return I18n.Tr("decoration") + " (" + ProgressiveId + ")";
        }

        /// <summary>
        /// Overriden. Serializes <see cref="ScaleX"/>,<see cref="ScaleY"/> and the list of 
        /// patterns ids 
        /// </summary>
        /// <param name="archive"></param>
        /// <param name="version"></param>
        protected internal override void Write(IOutputArchive archive, uint version)
        {
            base.Write(archive, version);

            // The order must match Read. FlipGeometry was appended last for the version gate in
            // Read.
            archive.WriteDouble(ScaleX);
            archive.WriteDouble(ScaleY);
            archive.WriteGuidArray(GetPatternId());
            // FlipGeometry is written unconditionally, but Read reads it only from Version2022R0.
            // Writing with an older version still emits it, which puts the file out of step with
            // Read.
            archive.WriteBool(FlipGeometry);
        }

        /// <summary>
        /// Overriden.Reads <see cref="ScaleX"/>, <see cref="ScaleY"/> and the id list of patterns.
        /// </summary>
        /// <param name="archive"></param>
        /// <param name="version"></param>
        protected internal override void Read(IInputArchive archive, uint version)
        {
            base.Read(archive, version);
            ScaleX = archive.ReadDouble();
            ScaleY = archive.ReadDouble();
            m_patternGeometries.Clear();
            // Old files held a single pattern id. Newer ones hold an array.
            if (version < 4u)
            {
                var patId = archive.ReadGuid();
                m_patternGeometries.Add(new AncestorRef(patId, this));
            }
            else
            {
                foreach (var patId in archive.ReadGuidArray())
                {
                    m_patternGeometries.Add(new AncestorRef(patId, this));
                }
            }
            if(version >= Persistency.Version2022R0)
            {
                FlipGeometry = archive.ReadBool();
            }
        }

        /// <summary>
        /// Overriden - add also pattern ancestor.
        /// </summary>
        /// <param name="ancestors"></param>
        protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
        {
            base.FillWithSpecificAncestors(ancestors);

            // add the pattern ancestor
            foreach (var pattern in m_patternGeometries)
            {
                PatternNode patNode = NodeRegistry.Get(DocId, pattern.Get());
                if (patNode != null)
                {
                    ancestors.Add(patNode);
                }
            }
        }

        /// <summary>
        /// Overriden - handles also change of guids for pattern.
        /// </summary>
        /// <param name="mapId"></param>
        /// <returns>true if all guids were defined, otherwise false</returns>
        protected internal override bool UpdateAncestors(Dictionary<Guid, Guid> mapId)
        {
            var res = base.UpdateAncestors(mapId);

            // check the pattern node ids
            foreach (var dependency in m_patternGeometries)
            {
                var id = dependency.Get();
                if (mapId.ContainsKey(id))
                {
                    dependency.Set(mapId[id], this);
                }
                else if (!mapId.ContainsValue(id))
                {
                    res = false;
                }
            }
            return res;
        }

        /// <summary>
        /// Overriden, replaces additionally pattern dependency.
        /// </summary>
        /// <param name="oldAncestor"></param>
        /// <param name="newAncestor"></param>
        /// <returns></returns>
        protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
        {
            // Parent and intersection replacements are handled by the base class. Only pattern
            // sources are handled here, and only the first matching slot is replaced.
            if (oldAncestor.RhinoId == ParentObjectId || oldAncestor.RhinoId == IntersectionId)
            {
                return base.ExecuteReplacement(oldAncestor, newAncestor, type);
            }
            else
            {
                for (int i = 0; i < m_patternGeometries.Count; i++)
                {
                    if (oldAncestor.RhinoId == m_patternGeometries[i].Get())
                    {
                        m_patternGeometries[i].Set(newAncestor.RhinoId, this);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Overriden. Clones this decoration node.
        /// </summary>
        /// <returns></returns>
        protected override DependantNode CloneNode()
        {
            DecorationNode clone = Create(NodeRegistry.Get(DocId, ParentObjectId), Kind, GetPatternId());
            clone.DistanceBetweenObj = DistanceBetweenObj;
            clone.ObjectCount = ObjectCount;
            clone.DistanceFromEnd = DistanceFromEnd;
            clone.DistanceFromStart = DistanceFromStart;
            clone.Flip = Flip;
            clone.OffsetValue = OffsetValue;
            clone.ScaleX = ScaleX;
            clone.ScaleY = ScaleY;
            clone.FlipGeometry = FlipGeometry;
            clone.IntersectionId = IntersectionId;
            return clone;
        }

        /// <summary>
        /// Overriden. Preview purposes.
        /// </summary>
        /// <param name="previewDict"></param>
        /// <returns></returns>
        protected internal override bool FillWithPreview(ref Dictionary<Guid, Curve> previewDict)
        {
            Curve parentPreview;
            if (previewDict.ContainsKey(ParentObjectId))
            {
                parentPreview = previewDict[ParentObjectId];
            }
            else
            {
                PatternNode parent = NodeRegistry.Get(DocId, ParentObjectId);
                if (parent == null)
                {
                    return false;
                }
                parentPreview = parent.GetCachedCurve();
            }

            List<Curve> pattern = new List<Curve>();
            foreach (var dependency in m_patternGeometries)
            {
                if (previewDict.ContainsKey(dependency.Get()))
                {
                    pattern.Add(previewDict[dependency.Get()]);
                }
                else
                {
                    PatternNode node = NodeRegistry.Get(DocId, dependency.Get());
                    if (node == null)
                    {
                        return false;
                    }
                    pattern.Add(node.GetCachedCurve());
                }
            }

            var geometry = CreateGeometry(parentPreview, pattern);

            // Geometry is matched to ObjectIdList by index. Extra pieces without an id are left
            // out of the preview.
            for (int k = 0; k < geometry.Count; k++)
            {
                if (k < ObjectIdList.Count)
                {
                    previewDict[ObjectIdList[k]] = geometry[k];
                }
            }

            return true;
        }

        /// <summary>
        /// Overriden. Returns <see cref="DecorationNodeProperties"/>.
        /// </summary>
        /// <returns></returns>
        public override NodePropertyCollection GetNodeProperties()
        {
            return new DecorationNodeProperties();
        }

        /// <summary>
        /// Overriden.
        /// </summary>
        /// <param name="semantic"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public override GeometryUnion CreateGeometryForSemantic(GeometrySemantic semantic, string size)
        {
            return new GeometryUnion(CreateGeometry(size: size));
        }

        /// <summary>
        /// Overriden. Returns the union between <see cref="NodeSemantic.Decoration"/> and
        /// the node semantic of the pattern (only if one pattern has been passed).
        /// </summary>
        /// <returns></returns>
        public override NodeSemantic GetNodeSemantic()
        {
            NodeSemantic res = NodeSemantic.Decoration;
            // The pattern's semantic is merged in only when there is a single pattern. With
            // several patterns the node reports just MULTI_DECO_NODE.
            if (m_patternGeometries.Count == 1)
            {
                PatternNode node = NodeRegistry.Get(DocId, m_patternGeometries[0].Get());
                if (node != null)
                {
                    res |= node.GetNodeSemantic();
                }
            }
            return res;
        }

        #region Properties

        private class DecorationNodeProperties : MultiObjectNodeProperties
        {
            internal DecorationNodeProperties() : base(I18n.Tr("Multi deco"))
            {
                var deccatName = I18n.Tr("Multi deco");
                TranslateProperty("ScaleX", I18n.Tr("ScaleX"), deccatName);
                TranslateProperty("ScaleY", I18n.Tr("ScaleY"), deccatName);
            }

            private DecorationNode GetDecoNode()
            {
                return Nodes[0] as DecorationNode;
            }

            [Category("Multi deco"), DisplayName("ScaleX")]
            public double ScaleX
            {
                get => GetDecoNode().ScaleX;
                set
                {
                    StoreSnapshots();
                    foreach(DependantNode node in Nodes)
                    {
                        (node as DecorationNode).ScaleX = value;
                    }
                }
            }

            [Category("Multi deco"), DisplayName("ScaleY")]
            public double ScaleY
            {
                get => GetDecoNode().ScaleY;
                set
                {
                    StoreSnapshots();
                    foreach (DependantNode node in Nodes)
                    {
                        (node as DecorationNode).ScaleY = value;
                    }
                }
            }
        }

        #endregion Properties
    }

}
