/*
 * Represents a construction line that hangs off a base line (its parent) and, optionally, a main
 * construction line (a second ancestor tracked by id). Its curve is built by ConstructionUtils
 * from the base line's pure cached curve, then either replaces the existing Rhino object or is
 * added as a new one, after which its children are re-evaluated. Its distance along the base line
 * is read from the main construction line and clamped to the base curve's length. It serializes
 * Length, Angle and BothSides after the base data, and it takes part in ancestor remapping,
 * replacement, cloning and preview building through the DependantNode overrides.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace IxdeTo
{
    public class DepConstructionNode : DependantNode, IConstructionLike
    {
        #region Properties

        public const double DefaultLength = 10, DefaultAngle = 90, DefaultDistFromStart = 0, DefaultPercFromStart = 0;

        private double m_normalizedCache = -1;
        private double m_length = DefaultLength;
        
        /// <summary>
        /// The setter ignores non-positive values: assigning 0 or -5 keeps the previous length,
        /// which starts at 10.
        /// </summary>
        public double Length
        {
            get { return m_length; }
            set
            {
                if (value > 0)
                    m_length = value;
            }
        }

        public double Angle { get; set; } = DefaultAngle;

        public double DistanceFromStart
        {
            get
            {
                return GetDistanceFromStart();
            }
            set { }
        }

        /// <summary>
        /// Clamps value to the range from 0 to the curve length. With a curve of length 50, 70
        /// gives 50, -3 gives 0 and 20 stays 20. The default of double.MaxValue yields the full
        /// length.
        /// </summary>
        public static double GetDistanceFromStart(Curve curve, double value = double.MaxValue)
        {
            double totLenght = curve.GetLength();
            if (value < 0) return 0;
            if (value > totLenght) return totLenght;
            return value;
        }

        /// <summary>
        /// Both the base line and the main construction node are looked up in the registry, and if
        /// either is missing the default of 0 is returned. When the base line has no cached curve,
        /// the main line's distance is returned unclamped.
        /// </summary>
        public double GetDistanceFromStart()
        {
            ConstructionLineNode mainConstructionNode = null;
            PatternNode baseLine = null;
            baseLine = NodeRegistry.Get(DocId, ParentObjectId);
            mainConstructionNode = NodeRegistry.Get(DocId, MainConstructionNodeId) as ConstructionLineNode;
            if (baseLine == null || mainConstructionNode == null)
                return DefaultDistFromStart;
            double value = mainConstructionNode.DistanceFromStart;
            Curve curve = baseLine.GetCachedCurve();
            if (curve == null)
                return value;
            return GetDistanceFromStart(curve, value);
        }

        public double NormalizedCache { get; set; } = -1;

        /// <summary>
        /// Holds the main construction line's id and starts out empty, so a node without a main
        /// line reports Guid.Empty.
        /// </summary>
        AncestorRef m_ancestorRef = new AncestorRef(System.Guid.Empty, null);
        
        public System.Guid MainConstructionNodeId
        {
            get { return m_ancestorRef.Get(); }
            // Rejects an id that is already among this node's descendants, which would create a
            // cycle; the previous id is kept and an error is logged.
            set
            {
                if (FindDescendant(value) == null)
                    m_ancestorRef.Set(value, this);
                else
                    Logger.Error("Cannot add ancestor, it has been already set");
            }
        }

        public bool BothSides { get; set; }

        #endregion

        public DepConstructionNode() : this(null) { }
        internal DepConstructionNode(Rhino.RhinoDoc doc) : base(doc) { }

        public static DepConstructionNode Create(PatternNode layingNode)
        {
            // The node is created in the laying node's document and registered as its child, so
            // ParentObjectId refers to that laying node.
            var node = new DepConstructionNode(layingNode.GetDoc());
            layingNode.AddChild(node);
            return node;
        }

        public static DepConstructionNode Create(PatternNode layingNode, ConstructionUtils.GeometryData data)
        {
            var node = Create(layingNode);
            node.Length = data.Length;
            node.Angle = data.Angle;
            node.NormalizedCache = data.NormalizedCache;
            node.BothSides = data.BothSides;
            node.DistanceFromStart = data.DistanceFromStart;
            return node;
        }

        #region Member functions

        #region File IO

        protected internal override void Write(IOutputArchive archive, uint version)
        {
            base.Write(archive, version);
            // Read must consume the same sequence, so the base data comes first and then Length,
            // Angle and BothSides. A non-positive stored length goes through the setter and leaves
            // the default in place.
            archive.WriteDouble(Length);
            archive.WriteDouble(Angle);
            archive.WriteBool(BothSides);
        }

        protected internal override void Read(IInputArchive archive, uint version)
        {
            base.Read(archive, version);
            Length = archive.ReadDouble();
            Angle = archive.ReadDouble();
            BothSides = archive.ReadBool();
        }

        #endregion

        public Curve CreateGeometry(Curve target, string targetSize = "")
        {
            return ConstructionUtils.CreateDistanceGeometry(this, target, targetSize);
        }

        /// <summary>
        /// Returns false without touching the document if the base line object or its node cannot
        /// be found, or if no geometry can be built.
        /// </summary>
        public override bool EvaluateNode(string size = "")
        {
            Rhino.RhinoDoc document = GetDoc();
            Rhino.DocObjects.RhinoObject baseLineObj = Utility.FindObject(document, ParentObjectId);
            if (baseLineObj == null)
                return false;
            PatternNode baseLine = NodeRegistry.AcquireNode(document, baseLineObj, false);
            if (baseLine == null)
            {
                Logger.Error("Cannot retrieve base line");
                return false;
            }
            //  Get the pure curve because we don't want to draw an angled construction line based on a partial base line which was the problem.
            Curve baseLineCurve = baseLine.GetPureCachedCurve(size, false);

            Curve crvConstruction = CreateGeometry(baseLineCurve, size);

            if (crvConstruction == null)
            {
                Logger.Error("Couldn't create construction line geometry");
                return false;
            }

            Rhino.DocObjects.RhinoObject relatedObject = Utility.FindObject(document, RhinoId);
            // An existing document object is replaced in place with the curve cached. Otherwise a
            // new object is added with the construction color and a generated name, and the base
            // line is told the child's id changed from oldId.
            if (RhinoId != Guid.Empty && relatedObject != null)
                ReplaceCurve(document, RhinoId, crvConstruction, size, true);
            else
            {
                Guid oldId = RhinoId;
                Rhino.DocObjects.ObjectAttributes attributes = document.CreateDefaultAttributes();
                attributes.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
                attributes.ObjectColor = GetDefaultNodeColor();

                attributes.Name = GenerateName();
                RhinoId = AddCurve(document, crvConstruction, attributes, size);

                baseLine.ReplaceChild(this, oldId);
                if (oldId == Guid.Empty)//This means that we are creating a main construction line (not a duplicate)
                {
                    PatternNode mainConstAnc = NodeRegistry.Get(DocId, m_ancestorRef.Get());
                    if (mainConstAnc != null)
                        mainConstAnc.ReplaceDependent(this, oldId);
                }
            }

            // Runs only after this node's curve has been cached and written, so children are
            // rebuilt against the new geometry.
            EvaluateChildren(document, size);

            return true;
        }

        protected override System.Drawing.Color ExtractNodeColor()
        {
            return NodeSettings.ConstructionLineColor;
        }

        protected internal override string GenerateName()
        {
            return ConstructionUtils.GenerateName(this);
        }

        /// <summary>
        /// Adds the main construction line, when registered, to the ancestors collected by
        /// GatherAncestors, alongside the parent.
        /// </summary>
        protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
        {
            PatternNode mainConstruction = NodeRegistry.Get(DocId, MainConstructionNodeId);
            if (mainConstruction != null)
                ancestors.Add(mainConstruction);
        }

        /// <summary>
        /// An id found as a key is remapped. An id found only among the values is treated as
        /// already remapped, and an id found in neither makes the result false, although the other
        /// id is still processed. An empty main construction id is skipped.
        /// </summary>
        protected internal override bool UpdateAncestors(Dictionary<Guid, Guid> idMap)
        {
            bool result = true;
            if (idMap.ContainsKey(ParentObjectId))
                ParentObjectId = idMap[ParentObjectId];
            else if (!idMap.ContainsValue(ParentObjectId))
                result = false;
            if (MainConstructionNodeId != Guid.Empty)
            {
                if (idMap.ContainsKey(MainConstructionNodeId))
                    MainConstructionNodeId = idMap[MainConstructionNodeId];
                else if (!idMap.ContainsValue(MainConstructionNodeId))
                    result = false;
            }
            return result;
        }

        protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, DependantNode.ReplacementType type)
        {
            // The main construction line is checked first, so an ancestor that is both main line
            // and parent only has the main id updated. Otherwise, a parent swap moves this node
            // from the old base line's children to the new one's.
            if (oldAncestor.RhinoId == MainConstructionNodeId)
            {
                MainConstructionNodeId = newAncestor.RhinoId;
                return true;
            }
            if (oldAncestor.RhinoId == ParentObjectId)
            {
                oldAncestor.RemoveDependent(this);
                newAncestor.AddChild(this);
                return true;
            }
            return false;
        }

        public override Curve GetFullCurve()
        {
            return ConstructionUtils.GetFullCurve();
        }

        #endregion

        protected override DependantNode CloneNode()
        {
            // The clone is attached to the same base line and main line but has no document object
            // yet.
            DepConstructionNode node = DepConstructionNode.Create(NodeRegistry.Get(DocId, ParentObjectId));
            // Length and MainConstructionNodeId go through their setters, so the length check and
            // the descendant check apply to the copy too.
            node.Angle = Angle;
            node.Length = Length;
            node.MainConstructionNodeId = MainConstructionNodeId;
            node.BothSides = BothSides;
            return node;
        }

        protected internal override bool FillWithPreview(ref Dictionary<Guid, Curve> previewDict)
        {
            // Works only when the parent's preview curve is present. The result is stored under
            // this node's id, the same way this method looks up its parent's curve.
            if (previewDict.ContainsKey(ParentObjectId))
            {
                previewDict[RhinoId] = CreateGeometry(previewDict[ParentObjectId]);
                return true;
            }
            return false;
        }

        public override NodeSemantic GetNodeSemantic()
        {
            return NodeSemantic.DependantLine | NodeSemantic.Construction;
        }

        protected override void OnUndo()
        {
            // Called from DependantNode.ObjectReplaced when the replacing object's serial number
            // is lower than the old one's, which is the undo case.
            m_normalizedCache = -1;
        }
    }
}
