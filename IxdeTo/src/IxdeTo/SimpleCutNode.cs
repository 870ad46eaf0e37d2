/*
 * Trims a main curve where it meets one or two constraint curves and keeps the resulting piece as
 * a Rhino object. SimpleCutData resolves the main and constraint nodes from their ids and carries
 * the stored parameters. Create registers the node as a child of the main node and as a dependent
 * of each constraint; EvaluateNode then builds the trimmed curve for a size, adding the object on
 * the first run and replacing it later. With two intersections the piece between them is kept;
 * with one, the side holding the stored main-curve parameter. The ancestor, replacement and
 * persistence overrides keep both constraint ids in step with the parent.
 */
using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace IxdeTo
{
    public class SimpleCutNode : DependantNode
    {
        /// <summary>
        /// Looks up the constraint geometry directly among the document objects; null when the
        /// object is missing or is not a curve.
        /// </summary>
        public Curve StartContraint { get => GetDoc().Objects.Find(StartConstraintId)?.Geometry as Curve; }
        public Curve EndConstraint { get => GetDoc().Objects.Find(EndConstraintId)?.Geometry as Curve; }

        /// <summary>
        /// Parameter on the main curve that decides which side a single cut keeps; m_startParam and
        /// m_endParam are passed with each constraint when its intersection is looked up.
        /// </summary>
        private double m_curveParam;
        public Guid StartConstraintId { get; set; } = Guid.Empty;
        private double m_startParam;
        public Guid EndConstraintId { get; set; } = Guid.Empty;
        private double m_endParam;

        public SimpleCutNode() : base(null) { }
        public SimpleCutNode(RhinoDoc doc) : base(doc) { }        
        /// <summary>
        /// Returns null when the data has no main node. The node gets its parent, parameters and
        /// constraint ids here and is registered with each of those nodes, but it has no RhinoId
        /// until EvaluateNode adds its curve.
        /// </summary>
        public static SimpleCutNode Create(SimpleCutData data)
        {
            if (!data.IsValid())
            {
                return null;
            }

            SimpleCutNode node = new SimpleCutNode(data.MainCurveNode.GetDoc());
            node.ParentObjectId = data.MainCurveNode.RhinoId;
            node.m_curveParam = data.MainCurveParam;
            data.MainCurveNode.AddChild(node);
            if (data.HasStartConstraint)
            {
                node.StartConstraintId = data.StartConstraintNode.RhinoId;
                node.m_startParam = data.StartConstraintParam;
                data.StartConstraintNode.AddDependent(node);
            }
            if (data.HasEndConstraint)
            {
                node.EndConstraintId = data.EndConstraintNode.RhinoId;
                node.m_endParam = data.EndConstraintParam;
                data.EndConstraintNode.AddDependent(node);
            }
            return node;
        }
        /// <summary>
        /// Uses the main node's pure cached curve for the size; returns null if the main node or
        /// that curve is missing.
        /// </summary>
        public Curve CreateGeometry(SimpleCutData data, string size = "")
        {
            Curve main = data.MainCurveNode?.GetPureCachedCurve(size);
            if (main == null)
            {
                return null;
            }
            return CreateGeometry(main, data, size);
        }
        /// <summary>
        /// With no constraint nodes, or with no intersection found, crv comes back untouched.
        /// Constraints use their cached curves for the same size, and ParameterB of each event is
        /// used as a parameter on crv.
        /// </summary>
        public Curve CreateGeometry(Curve crv,SimpleCutData data, string size = "")
        {
            if (data.StartConstraintNode == null && data.EndConstraintNode == null)
            {
                return crv;
            }
            IntersectionEvent startEvent = null;
            if (data.StartConstraintNode != null && data.StartConstraintNode.RhinoId != Guid.Empty)
            {                
                Curve startConstraint = data.StartConstraintNode.GetCachedCurve(size);
                if(startConstraint != null)
                {
                    startEvent = FastIntersection.GetClosestIntersection(startConstraint, crv, m_startParam);
                }
            }
            IntersectionEvent endEvent = null;
            if (data.EndConstraintNode != null && data.EndConstraintNode.RhinoId != Guid.Empty)
            {
                Curve endConstraint = data.EndConstraintNode.GetCachedCurve(size);
                if (endConstraint != null)
                {                    
                    endEvent = FastIntersection.GetClosestIntersection(endConstraint, crv, m_endParam);
                }
            }
            if(startEvent == null && endEvent == null)
            {
                return crv;
            }
            // With both cuts, the parameters are ordered before trimming: start 0.7 and end 0.2
            // keep the span from 0.2 to 0.7, whichever constraint is which.
            if (startEvent != null && endEvent != null)
            {
                var startParam = startEvent.ParameterB;
                var endParam = endEvent.ParameterB;
                if (startParam < endParam)
                {
                    crv = crv.Trim(startParam, endParam);
                }
                else
                {
                    crv = crv.Trim(endParam, startParam);
                }
            }
            else //local cut
            {
                double param = 0;
                if (startEvent != null)
                {
                    param = startEvent.ParameterB;
                }
                else
                {
                    param = endEvent.ParameterB;
                }
                // A single cut keeps the side containing MainCurveParam. With a cut at 0.6, a main
                // parameter of 0.3 keeps the domain start up to 0.6, while 0.8 keeps 0.6 up to the
                // end. Curve.Trim returns null when it fails, which EvaluateNode reports as
                // failure.
                if(data.MainCurveParam < param)
                {
                    crv = crv.Trim(crv.Domain.Min, param);
                }
                else
                {
                    crv = crv.Trim(param, crv.Domain.Max);
                }
            }
            return crv;
        }
        #region ptSource

        /// <summary>
        /// Fails when the parent node is not registered or no curve results. On the first run the
        /// curve is added, and the parent and both constraints are given Guid.Empty, the id the
        /// node had when Create registered it; missing constraints are skipped. Later runs replace
        /// the existing curve, and children are evaluated afterwards.
        /// </summary>
        public override bool EvaluateNode(string targetSize = "")
        {
            var docSrc = GetDoc();
            var parentNode = NodeRegistry.Get(docSrc, ParentObjectId);
            if (parentNode == null)
            {
                Logger.Error("Simple cut entity has no valid parent node");
                return false;
            }
            SimpleCutData intersectData = SimpleCutData.CreateFromNode(this);
            Curve crv = CreateGeometry(intersectData, targetSize);
            if (crv == null)
            {
                return false;
            }

            if (RhinoId == Guid.Empty)
            {                
                var attr = docSrc.CreateDefaultAttributes();
                attr.ColorSource = ObjectColorSource.ColorFromObject;
                attr.ObjectColor = GetDefaultNodeColor();
                attr.Name = GenerateName();
                this.RhinoId = AddCurve(docSrc, crv, attr, targetSize);
                parentNode.ReplaceChild(this, Guid.Empty);
                NodeRegistry.Get(docSrc, StartConstraintId)?.ReplaceDependent(this, Guid.Empty);
                NodeRegistry.Get(docSrc, EndConstraintId)?.ReplaceDependent(this, Guid.Empty);
            }
            else
            {
                ReplaceCurve(docSrc, RhinoId, crv, targetSize);
            }
            EvaluateChildren(docSrc, targetSize);
            return true;
        }
        /// <summary>
        /// Builds the reference-size curve from the stored ids and parameters without adding
        /// anything to the document.
        /// </summary>
        public override Curve GetFullCurve()
        {
            var parentNode = NodeRegistry.Get(GetDoc(), ParentObjectId);
            if (parentNode == null)
            {
                Logger.Error("Simple cut entity has no valid parent node");
                return null;
            }

            SimpleCutData intersectData = SimpleCutData.CreateFromNode(this);
            return CreateGeometry(intersectData);
        }

        public override NodeSemantic GetNodeSemantic()
        {
            return NodeSemantic.SimpleCut;
        }
        /// <summary>
        /// Returns null without a parent; otherwise returns a new node with the same main curve,
        /// constraints and parameters, not yet evaluated.
        /// </summary>
        protected override DependantNode CloneNode()
        {
            var docSrc = GetDoc();
            var parentNode = NodeRegistry.Get(GetDoc(), ParentObjectId);
            if (parentNode == null)
            {
                return null;
            }

            SimpleCutData intersectData = SimpleCutData.CreateFromNode(this);
            return SimpleCutNode.Create(intersectData);
        }
        /// <summary>
        /// Fails, logging an error, if this node cannot be removed from the old ancestor.
        /// </summary>
        protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
        {
            if (!oldAncestor.RemoveDependent(this))
            {
                Logger.Error("Cannot remove simple cut node from parent node");
                return false;
            }

            // A replaced constraint keeps its role: its id follows the new node and the parent
            // stays as it was.
            if (StartConstraintId == oldAncestor.RhinoId)
                StartConstraintId = newAncestor.RhinoId;
            if (EndConstraintId == oldAncestor.RhinoId)
                EndConstraintId = newAncestor.RhinoId;
            // When the old ancestor was only a constraint, the node becomes a dependent of the new
            // one. When it was the parent, the node becomes the new one's child and ParentObjectId
            // follows.
            if (ParentObjectId != oldAncestor.RhinoId)
            {
                newAncestor.AddDependent(this);
                return true;
            }

            newAncestor.AddChild(this);

            ParentObjectId = newAncestor.RhinoId;
            return true;
        }

        protected override System.Drawing.Color ExtractNodeColor()
        {
            return NodeSettings.BoundaryColor;
        }

        /// <summary>
        /// Constraint nodes are listed as ancestors alongside the base ones; each is added once,
        /// and unregistered ids are skipped.
        /// </summary>
        protected override void FillWithSpecificAncestors(System.Collections.Generic.List<PatternNode> ancestors)
        {
            var startIntersector = NodeRegistry.Get(DocId, StartConstraintId);
            if (startIntersector != null && !ancestors.Contains(startIntersector))
            {
                ancestors.Add(startIntersector);
            }
            var endIntersector = NodeRegistry.Get(DocId, EndConstraintId);
            if (endIntersector != null && !ancestors.Contains(endIntersector))
            {
                ancestors.Add(endIntersector);
            }
        }

        /// <summary>
        /// When the parent already has a preview curve, this node's trimmed preview is stored under
        /// its own RhinoId. Constraints still come from their cached reference curves. Returns
        /// false while the parent has no preview.
        /// </summary>
        protected internal override bool FillWithPreview(ref System.Collections.Generic.Dictionary<Guid, Curve> previewDict)
        {
            var parentNode = NodeRegistry.Get(GetDoc(), ParentObjectId);
            if (parentNode == null)
            {                
                Logger.Error("Simple cut entity has no valid parent node");
                return false;
            }
            if (previewDict.ContainsKey(ParentObjectId))
            {
                SimpleCutData intersectData = SimpleCutData.CreateFromNode(this);
                previewDict[RhinoId] = CreateGeometry(previewDict[ParentObjectId], intersectData);
                return true;
            }
            return false;
        }

        protected internal override string GenerateName()
        {
            if (ProgressiveId == -1)
            {
                SetProgressiveId();
            }
            return I18n.Tr("simple cut") + " (" + ProgressiveId + ")";
        }

        protected internal override void Read(IInputArchive archive, uint version)
        {
            base.Read(archive, version);
            // Files older than Version2022R2 hold none of these fields, leaving empty constraint
            // ids and zero parameters. The read order must match Write.
            if (version >= Persistency.Version2022R2)
            {
                StartConstraintId = archive.ReadGuid();
                EndConstraintId = archive.ReadGuid();
                m_curveParam = archive.ReadDouble();
                m_startParam = archive.ReadDouble();
                m_endParam = archive.ReadDouble();
            }
        }

        protected internal override void Write(IOutputArchive archive, uint version)
        {
            base.Write(archive, version);
            archive.WriteGuid(StartConstraintId);
            archive.WriteGuid(EndConstraintId);
            archive.WriteDouble(m_curveParam);
            archive.WriteDouble(m_startParam);
            archive.WriteDouble(m_endParam);
        }
        #endregion
        /// <summary>
        /// Carries the resolved nodes and the parameters between a SimpleCutNode and its geometry
        /// code; HasStartConstraint and HasEndConstraint are true exactly when the registry lookup
        /// returned a node.
        /// </summary>
        public class SimpleCutData
        {
            public PatternNode StartConstraintNode;
            public PatternNode MainCurveNode;
            public PatternNode EndConstraintNode;

            public double StartConstraintParam;
            public double EndConstraintParam;
            public double MainCurveParam;
            public bool HasStartConstraint { get => StartConstraintNode != null; }
            public bool HasEndConstraint { get => EndConstraintNode != null; }
            public SimpleCutData(RhinoDoc doc
                , Guid main
                , Guid start
                , Guid end
                , double mainParam
                , double startParam
                , double endParam)
            {
                StartConstraintNode = NodeRegistry.Get(doc, start);
                EndConstraintNode = NodeRegistry.Get(doc, end);
                MainCurveNode = NodeRegistry.Get(doc, main);

                StartConstraintParam = startParam;
                EndConstraintParam = endParam;
                MainCurveParam = mainParam;
            }
            public static SimpleCutData CreateFromNode(SimpleCutNode node)
            {
                return new SimpleCutData(
                        node.GetDoc(),
                        node.ParentObjectId,
                        node.StartConstraintId,
                        node.EndConstraintId,
                        node.m_curveParam,
                        node.m_startParam,
                        node.m_endParam);
            }
            /// <summary>
            /// Only the main node is required; either constraint may be absent.
            /// </summary>
            public bool IsValid()
            {
                return MainCurveNode != null;
            }
        }
    }
}
