/*
 * Represents a trimmed view of a parent pattern curve between two curve parameters. Create orders
 * the parameters and attaches the new node under its parent. EvaluateNode trims the parent's
 * cached curve, adds the result to the document on the first run or replaces the existing object
 * afterwards, then evaluates descendants. Name, color and full curve all come from the parent.
 * Read and Write extend the base archive with the two parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Commands;
using System.Drawing;

namespace IxdeTo
{
    public class PartialViewNode : DependantNode
    {
        public PartialViewNode()
        {
        }

        PartialViewNode(RhinoDoc doc) : base(doc)
        {
        }

        public static PartialViewNode Create(RhinoDoc doc, PatternNode parent, double t1, double t2)
        {
            var node = new PartialViewNode(doc);
            // Storing the smaller value in T1 keeps the range ordered, e.g. Create(doc, p, 0.8,
            // 0.2) gives T1 = 0.2 and T2 = 0.8.
            node.T1 = System.Math.Min(t1, t2);
            node.T2 = System.Math.Max(t1, t2);
            // The node has no RhinoId yet, so the parent's dependant list holds Guid.Empty for it
            // until the first EvaluateNode swaps in the real id.
            parent.AddChild(node);
            return node;
        }

        public double T1 { get; set; }
        public double T2 { get; set; }

        public override bool EvaluateNode(string targetSize = "")
        {
            var parent = GetParentNode();
            if (parent == null)
                return false;
            // The parent curve is taken for the requested size without the stacking translation,
            // so the trim parameters apply to the unshifted curve.
            var parentCrv = GetParentGeometry(targetSize, false);
            if (parentCrv == null)
                return false;
            var crv = CreateGeometry(parentCrv);
            if (crv == null)
                return false;
            var rh_doc = GetDoc();
            // An empty RhinoId means no document object exists yet, so one is created with the
            // default color, the parent-derived name and no group membership.
            if (RhinoId == Guid.Empty)
            {
                var atts = rh_doc.CreateDefaultAttributes();
                atts.ColorSource = ObjectColorSource.ColorFromObject;
                atts.ObjectColor = GetDefaultNodeColor();
                atts.Name = GenerateName();
                atts.RemoveFromAllGroups();
                RhinoId = AddCurve(rh_doc, crv, atts, targetSize);
                // Passing Guid.Empty as the old id removes the placeholder entry added by Create
                // and records the new RhinoId in the parent, then points ParentObjectId back at
                // the parent.
                parent.ReplaceChild(this, Guid.Empty);
            }
            else
            {
                ReplaceCurve(rh_doc, RhinoId, crv, targetSize, true);
            }
            // Inside a breadth-first pass this returns at once, because the outer loop evaluates
            // the descendants itself.
            EvaluateChildren(rh_doc, targetSize);
            return true;
        }

        public Curve CreateGeometry(Curve targetCurve)
        {
            // T1 and T2 are publicly settable, so they are ordered again here rather than trusting
            // Create.
            var t0 = System.Math.Min(T1, T2);
            var t1 = System.Math.Max(T1, T2);
            var trim = targetCurve.Trim(t0, t1);
            if (trim == null)
            {
                Logger.Error("Could not trim curve");
                // If trimming fails, the whole parent curve is returned, so the node shows the
                // full parent instead of failing evaluation.
                return targetCurve;
            }
            return trim;
        }

        public override Curve GetFullCurve()
        {
            return GetParentNode().GetCachedCurve();
        }

        protected override DependantNode CloneNode()
        {
            return Create(GetDoc(), GetParentNode(), T1, T2);
        }

        protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
        {
            // is a specific child node
            return false;
        }

        protected override Color ExtractNodeColor()
        {
            return GetParentNode().GetNodeColor();
        }

        protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
        {
        }

        /// <summary>
        /// The two parameters are read after the base fields, in the same order Write stores them.
        /// </summary>
        protected internal override void Read(IInputArchive archive, uint version)
        {
            base.Read(archive, version);
            T1 = archive.ReadDouble();
            T2 = archive.ReadDouble();
        }

        protected internal override void Write(IOutputArchive archive, uint version)
        {
            base.Write(archive, version);
            archive.WriteDouble(T1);
            archive.WriteDouble(T2);
        }

        protected internal override bool FillWithPreview(ref Dictionary<Guid, Curve> previewList)
        {
            return true;
        }

        protected internal override string GenerateName()
        {
            return GetParentNode().GenerateName();
        }

        public override NodeSemantic GetNodeSemantic()
        {
            return NodeSemantic.VirtualView;
        }

        public override void SetVisibility(bool isVisible)
        {
            // A request to show reaches the base only when a parent exists and is itself hidden; a
            // request to hide is always passed on.
            if (isVisible)
            {
                var parent = GetParentNode();
                if (parent != null && !parent.IsVisible)
                    base.SetVisibility(isVisible);
            }
            else
            {
                base.SetVisibility(isVisible);
            }
        }
    }
}
