using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

using IxdeTo.Grade;
using IxdeTo.Parts;

namespace IxdeTo
{
    public class BaseCurveNode : PatternNode, INodeListener
    {
        bool m_objectWasReplaced;
        GradeAnchorRule m_anchorRule = new SimpleAnchorRule();
        Stack<uint> m_lastSerialNumber = new();

        public BaseCurveNode()
            : base(null)
        { }

        internal BaseCurveNode(RhinoDoc doc, Guid rhinoid)
          : base(doc, rhinoid)
        {
            EvaluateNode();
        }

        public override bool EvaluateNode(string targetGradeSize = "")
        {
            RhinoDoc doc = GetDoc();
            RhinoObject obj = Utility.FindObject(doc, RhinoId);
            // An empty size means the base size: the cache is refreshed from the document object.
            // Any other size is graded from the cached base curve, so the base must be cached
            // first.
            if (string.IsNullOrEmpty(targetGradeSize))
            {
                // After a replace, ObjectReplaced has already cached the new geometry, so the
                // document object is not read again here.
                if(!m_objectWasReplaced)
                {
                    CacheCurve((obj.Geometry as Curve).DuplicateCurve(), targetGradeSize);
                    m_anchorRule.InvalidateCache();
                }

                // Only a node not yet in the registry gets a generated name written to its object.
                // A node that is already registered keeps whatever name the user gave it.
                if (NodeRegistry.Get(DocId, RhinoId) == null)
                {
                    obj.Attributes.Name = GenerateName();
                    obj.CommitChanges();
                }
            }
            else
            {
                GradeProcessor proc = GradeProcessor.FromDoc(doc);
                if (!proc.IsTableValid(false))
                    return false;

                Curve generatedCurve = GenerateGradedCurve(proc, targetGradeSize);
                if (generatedCurve == null)
                    return false;

                CacheCurve(generatedCurve, targetGradeSize);
            }

            // Children are evaluated last so they read this node's cache for the same size.
            EvaluateChildren(doc, targetGradeSize);

            return true;
        }


        public bool Transform(RhinoDoc doc, Transform trans)
        {
            Curve curve = GetCachedCurve();
            if (!curve.Transform(trans))
                return false;

            return doc.Objects.Replace(RhinoId, curve);
        }

        public override bool SetPartialization(double startParam, double endParam)
        {
            return SetPartialization(GetDoc(), startParam, endParam);
        }

        public bool SetPartialization(RhinoDoc doc, double startParam, double endParam)
        {
            Curve fullCurve = GetCachedCurve();
            Curve partialized = GeometryUtility.GetPartializedCurve(fullCurve, startParam, endParam);
            if (partialized == null)
                return false;

            // Keeping the full curve's domain lets parameters stored against this curve stay in
            // one range. The partial view T1 and T2 are then moved by closest point onto the new
            // curve.
            partialized.Domain = fullCurve.Domain;

            // Update the partialization params of all the dependant PartialViewNode
            foreach (Guid depId in Dependant)
            {
                PartialViewNode partView = NodeRegistry.Get<PartialViewNode>(doc, depId);
                if (partView != null)
                {
                    // Both parameters are mapped before Replace runs, because fullCurve is still
                    // the old cached geometry at this point.
                    partView.T1 = MathHelper.ReparamToClosestPoint(partView.T1, fullCurve, partialized);
                    partView.T2 = MathHelper.ReparamToClosestPoint(partView.T2, fullCurve, partialized);
                }
            }

            return doc.Objects.Replace(RhinoId, partialized);
        }

        public override void SetVisibility(bool isVisible)
        {
            base.SetVisibility(isVisible);

            // Hide dependent PartialViewNode
            if (isVisible)
            {
                foreach (Guid depId in Dependant)
                {
                    if (NodeRegistry.Get(GetDoc(), depId) is PartialViewNode childPartView)
                        childPartView.SetVisibility(!isVisible);
                }
            }
        }

        // Rebuild the curve based on the transformed replaced object
        protected internal override void ObjectReplaced(RhinoDoc doc, RhinoObject oldObject, RhinoObject newObject)
        {
            // Raised before anything else so that the delete and lost-connection events fired for
            // the same replace return early. It is cleared again by CleanupTransientStates or by
            // RestoredObjectConnection.
            m_objectWasReplaced = true;

            CacheCurve(newObject.Geometry as Curve);
            m_anchorRule.InvalidateCache();

            // RuntimeSerialNumber grows with each new runtime object, so an old object whose
            // number is not above the new one's means the replacement goes backwards, as on Undo
            // or Redo. A forward replace pushes the old number, and a later backward replace that
            // lands on that same number pops it instead of rebuilding the tree.
            if (oldObject.RuntimeSerialNumber <= newObject.RuntimeSerialNumber )
            {
                // If this happens, we are in an Undo/Redo situation, since oldObject is in a more recent tree
                // than newObject... ugh. We only care when the ObjectID is different, since this is when we
                // recreate the curve from scratch. If this was a curve edit, Undo/Redo should work fine.
                if (m_lastSerialNumber.Count == 0 || newObject.RuntimeSerialNumber != m_lastSerialNumber.Peek())
                {
                    EvaluateNode();
                    m_lastSerialNumber.Clear();     // Since we've just recreated the entire tree
                }
                else
                {
                    // Remove the marker we've created, since we are not recreating the curve from scratch on Undo.
                    m_lastSerialNumber.Pop();       // removing because this was from Undo/Redo
                }
            }
            else
            {
                // Don't handle these freak cases where objects get swapped around
                m_lastSerialNumber.Push(oldObject.RuntimeSerialNumber);
            }
        }

        internal override void ObjectDeleted(RhinoDoc doc, RhinoObject obj)
        {
            // Stop the deletion propagation, because we instead have a second
            // object just replacing it. For some reason, trimming a curve causes
            // a delete + replace event with a new GUID. The delete event triggers
            // code to perform all the ObjectDeleted from a PatternNode
            // Since the object is in the process of being replaced, it's actually
            // a non-destructive event. The ObjectReplaced method will take care
            // of resynchronizing the state.
            if (m_objectWasReplaced)
                return;

            // This will detect muliple object deleted when using undo (where the user deletes an upper part (not allowed) and with undo bring back that and the lower part (allowed)
            // The first object is a copy (but has another Guid)
            DeleteChecker.Get().AddNode(obj, doc);

            base.ObjectDeleted(doc, obj);
        }

        internal sealed override void CleanupTransientStates()
        {
            m_objectWasReplaced = false;
        }

        public override void LostObjectConnection(RhinoDoc doc)
        {
            // Pretty similar to ObjectDeleted, except that if we are going to
            // replace the object, it's not really a true deleted event
            if (m_objectWasReplaced)
                return;

            // Children are unlinked rather than deleted, so RestoredObjectConnection can relink
            // the same dependants later.
            IsValid = false;
            foreach (Guid depId in Dependant)
            {
                PatternNode child = NodeRegistry.Get(doc, depId);
                if(child != null)   // Might not exist, since the BaseCurve has no geometry (like Sole part def)
                    child.UnlinkFromAncestor(this);
            }
        }

        protected internal override void RestoredObjectConnection(RhinoDoc doc)
        {
            // The flag is consumed here, so the connection restored by a replace does not relink
            // the children a second time.
            if (m_objectWasReplaced)
            {
                m_objectWasReplaced = false;
                return;
            }

            IsValid = true;
            foreach (Guid depId in Dependant)
            {
                PatternNode child = NodeRegistry.Get(doc, depId);
                if (child != null)      // Might not exist, since the BaseCurve has no geometry (like Sole part def)
                    child.RelinkAncestor(this);
            }
        }

        protected internal override void RelinkAncestor(PatternNode node)
        {
        }

        protected internal override void UnlinkFromAncestor(PatternNode node)
        {
        }

        public override Curve GetFullCurve()
        {
            return GetCachedCurve();
        }

        protected override System.Drawing.Color ExtractNodeColor()
        {
            RhinoDoc doc = GetDoc();
            RhinoObject obj = Utility.FindObject(doc, RhinoId);
            if (obj != null)
            {
                // Layer colour is used only when the object takes its colour from its layer;
                // otherwise the object's own colour is used.
                return obj.Attributes.ColorSource == ObjectColorSource.ColorFromLayer ? doc.Layers[obj.Attributes.LayerIndex].Color : obj.Attributes.ObjectColor;
            }

            // In situation where this node was destroyed, make it black
            return System.Drawing.Color.Black;
        }

        protected internal override string GenerateName()
        {
            // The id is assigned lazily, once, so the name stays the same across calls.
            if (ProgressiveId == -1)
                SetProgressiveId();

            return I18n.Tr("base curve") + " (" + ProgressiveId + ")";
        }

        /// <summary>
        /// Enum for the various ghosting styles of the base curve
        /// </summary>
        public enum GhostStyle
        {
            NoGhost,
            SimpleGhost,
            GhostAndArrow
        }

        public enum EditStyle
        {
            EditPointsWithPreview,
            ControlPoints,
            EditPoints
        }

        #region Grading

        public GradeAnchorRule AnchorRule => m_anchorRule;

        public List<GradeAnchorPoint> AnchorPoints => m_anchorRule.AnchorPoints;

        public GradeCenter GetAnchorCenter(GradeProcessor proc)
        {
            if (string.IsNullOrEmpty(m_anchorRule.Center))
                return null;

            return proc.GetCenter(this, m_anchorRule.Center);
        }

        public bool AssignGradeAnchorRule(GradeProcessor proc, GradeAnchorRule rule)
        {
            if (rule is null)
                return false;

            // The check runs before any listener or center registration changes, so a rejected
            // rule leaves the node untouched.
            if (DoesCircularDependency(proc, rule))
            {
                RhinoApp.WriteLine(I18n.Tr("This would create a circular dependency!"));
                return false;
            }

            // update grade-like listeners
            UpdateGradeLikeListeners(rule);

            // update grade and centers
            RefreshAssignedCurveCache(m_anchorRule, rule);
            m_anchorRule = rule;

            if (!IsUpper && rule.Center == GradeCenter.UpperCenterName)
                RhinoApp.WriteLine(I18n.Tr("The base curve is contained in a part marked as") + " \"" + I18n.Tr("Sole") + " \", " + I18n.Tr("but you are anchoring it to the Upper Center. This might lead to anchoring conflicts."));
            // A rule with no center keeps the current upper/sole flag. Otherwise the flag follows
            // the center. The warning above is therefore judged against the flag as it was before
            // this change.
            IsUpper = string.IsNullOrEmpty(rule.Center) ? IsUpper : proc.IsUpperRelated(rule.Center);

            // mark pattern as dirty
            ClearGradedCache();

            return true;
        }

        #region Grade-Like

        void UpdateGradeLikeListeners(GradeAnchorRule nuRule)
        {
            if (m_anchorRule is GradeLikeMarginRule rule)
                NodeRegistry.RemoveListener(DocId, rule.MasterCurveId, this);
            if (nuRule is GradeLikeMarginRule newRule)
                NodeRegistry.ListenTo(DocId, newRule.MasterCurveId, this);
        }

        #endregion

        bool DoesCircularDependency(GradeProcessor proc, GradeAnchorRule rule)
        {
            List<IntersectionGradeCenter> dependants = proc.GetDependantIntersectionCenter(RhinoId, true);

            HashSet<Guid> masterCurves = new();
            HashSet<string>  masterCenters = new();
            rule.GetMasterCurves(proc, masterCurves, masterCenters);

            // check that the new rule will not use this curve as a master
            if (masterCurves.Contains(RhinoId))
                return true;    // the curve itself is the main issue, no need to continue

            // check if we try to anchor it to a target center depeending indirectly on this curve
            foreach (var dependant in dependants)
            {
                if (masterCenters.Contains(dependant.Name))
                    return true;
            }

            return false;
        }

        void RefreshAssignedCurveCache(GradeAnchorRule oldRule, GradeAnchorRule newRule)
        {
            GradeProcessor proc = GradeProcessor.FromDocId(DocId);

            // Remove ourselves
            foreach (string centerName in oldRule.GetUsedCenter())
            {
                if (!string.IsNullOrEmpty(centerName))
                    proc.RemoveCurve(centerName, this);
            }

            // Go back ourselves
            foreach (string centerName in newRule.GetUsedCenter())
            {
                if (!string.IsNullOrEmpty(centerName))
                    proc.AssignCurve(centerName, this);
            }
        }

        Curve GenerateGradedCurve(GradeProcessor proc, string targetSize)
        {
            Curve curve = GetCachedCurve();

            if (m_anchorRule != null)
            {
                GradeCenter anchorCenter = proc.GetCenter(m_anchorRule.Center);

                // If we are anchored to a Grade-like center,
                // rescale the targetSize
                string adjustedSize = targetSize;
                bool gradeLikeAdjustement = false;
                (var size, var fit) = GradeProcessor.SplitSizeAndFitting(targetSize);

                // Only curve anchored to grade-like sub-parts need adjustement
                if (anchorCenter == null || string.IsNullOrEmpty(anchorCenter.GradeLike))
                {
                    if (!string.IsNullOrEmpty(m_gradeLike))
                    {
                        var group = proc.Table.GetGroup(m_gradeLike);
                        if (group != null)
                            adjustedSize = group.GetMappedSize(size, fit);
                        gradeLikeAdjustement = true;
                    }
                }

                // Basic failsafe... if we've never registered to a part, it should be upper
                if (!IsUpper && proc.SoleCenter == null)
                    IsUpper = true;

                Curve gradedCurve = m_anchorRule.Grade(proc, adjustedSize, IsUpper, curve);

                if (gradedCurve == null)
                {
                    Logger.Error("Failed to grade " + RhinoId + " to size " + targetSize);
                    // On failure the ungraded base curve is returned, not null, so the caller
                    // still caches a curve for the size.
                    return curve;
                }

                // Using Grade-like connected centers will result in "ghost rotation", since GetGradedPositionmethod is
                // just basically an anchor point of the graded curve. This translation is just a trick to emulate reactions
                // (like AMF) that _actually_ grade grade-like connected things
                if (gradeLikeAdjustement && anchorCenter != null)
                {
                    // Grading ran at the mapped size, so the curve is shifted by the gap between
                    // the center's positions at the real size and at the mapped size. Example:
                    // positions (10,0) and (8,0) give a shift of (2,0).
                    Vector3d translator = anchorCenter.GetGradedPosition(proc, targetSize, IsUpper) - anchorCenter.GetGradedPosition(proc, adjustedSize, IsUpper);
                    gradedCurve.Translate(translator);
                }

                // We can have non valid generated curve, in which case we convert it to valid nurbs curve
                if (!gradedCurve.IsValid)
                {
                    gradedCurve = gradedCurve.ToNurbsCurve();
                    if (gradedCurve == null)
                        return curve;

                    if (curve.IsClosed)
                        gradedCurve.MakeClosed(0.01);
                }

                return gradedCurve;
            }

            return curve;
        }
        #endregion

        #region Serialization / Unserialization

        protected internal override void Write(IOutputArchive archive, uint version)
        {
            base.Write(archive, version);
    
            GradeAnchorRule.Serialize(archive, m_anchorRule);
        }

        protected internal override void Read(IInputArchive archive, uint version)
        {
            base.Read(archive, version);

            // Archives of version 5 and older hold no anchor rule, so the default SimpleAnchorRule
            // is kept for them.
            if (version > 5)
            {
                GradeAnchorRule anchorRule = GradeAnchorRule.Deserialize(archive, version);

                // update grade-like listeners
                UpdateGradeLikeListeners(anchorRule);

                // update grade and centers
                RefreshAssignedCurveCache(m_anchorRule, anchorRule);
                m_anchorRule = anchorRule;
            }
        }

        public void CloneInto(BaseCurveNode clone)
        {
            // Assign to a part
            if (PartManager.ExistsForDoc(DocId))
            {
                // register into its part
                PartManager partMng = PartManager.AcquireFromDocId(DocId);
                foreach (string name in GetPartNames())
                    partMng.Get(name).Nodes.Add(clone);
            }

            // Assign to a center
            if (GradeProcessor.ExistsForDocId(DocId))
            {
                GradeProcessor proc = GradeProcessor.FromDocId(DocId);

                // The clone shares this node's rule instance rather than a copy, so a change to
                // one rule object shows in both nodes.
                clone.AssignGradeAnchorRule(proc, AnchorRule);
                clone.GradeLikeGroup = GradeLikeGroup;
                clone.IsUpper = IsUpper;
            }
        }

        #endregion

        internal override bool HasCircularDependancy()
        {
            // a base curve is anchored using its grade balance and stuff, no parent to test
            return false;
        }

        public void UpdateUpperSoleConnection()
        {
            foreach (var depId in Dependant)
            {
                if (NodeRegistry.Get(DocId, depId) is DependantNode depNode)
                    RefreshUpperForNode(depNode, this.IsUpper);
            }
        }

        public void CheckAndRepairRule(GradeProcessor proc)
        {
            if (!m_anchorRule.IsRuleValid(proc))
                m_anchorRule = new SimpleAnchorRule();
        }

        /// <summary>
        /// Recursion goes depth-first. A node's flag is set only when it has at least one
        /// DependantNode child, so leaf nodes keep their own value.
        /// </summary>
        static bool RefreshUpperForNode(DependantNode node, bool isUpper)
        {
            foreach (var depId in node.Dependant)
            {
                if (NodeRegistry.Get(node.DocId, depId) is DependantNode depNode)
                {
                    RefreshUpperForNode(depNode, isUpper);
                    if (node.IsUpper != isUpper)
                        node.IsUpper = isUpper;
                }
            }

            // This IsUpper is the one that was just refreshed in the upper function (this one know about the isUpper previously, so "hm.. that's not right")
            // As we advance upstream we keep just updating only this one
            return node.IsUpper;
        }

        public Guid Id => RhinoId;

        public void ConnectedNodeChanged(PatternNode patternNode)
        {
            // Only a change to this rule's master curve matters. Node evaluation comes first so
            // that the rule's cache is invalidated after regrading.
            if (m_anchorRule is GradeLikeMarginRule rule && rule.MasterCurveId == patternNode.RhinoId)
            {
                // When the Grade-like reference changes, we must regenerate our own graded curve
                EvaluateNode();
                rule.InvalidateCache();
            }
        }

        public static IEnumerable<Curve> GeneratePreview(Dictionary<BaseCurveNode, Curve> baseCurveInput)
        {
            // First, generate the only the dependants list
            List<PatternNode> unsortedChildren = new List<PatternNode>();
            // The map starts with the base curves' preview geometry under their ids. Each
            // dependant then reads its parents from it and adds its own result.
            Dictionary<Guid, Curve> tempCurves = new Dictionary<Guid, Curve>();
            foreach (var kv in baseCurveInput)
            {
                // Dictionary.Add throws on a duplicate key, so two input nodes sharing one RhinoId
                // would throw here.
                tempCurves.Add(kv.Key.RhinoId, kv.Value);
                foreach (Guid depId in kv.Key.Dependant)
                {
                    PatternNode child = NodeRegistry.Get(kv.Key.DocId, depId);
                    if (child != null)      // Might not exist, since the BaseCurve has no geometry (like Sole part def)
                        unsortedChildren.Add(child);
                }
            }

            // Now we have everyone, sub-sort them from which level they are from base curves
            PatternUtility.SortBreadthFirst(unsortedChildren);

            // At this point, we just reassemble. Only DependantNode have valid FillWithPreview implemented,
            // tempCurves will just keep the preview for BaseCurves as is
            foreach (PatternNode node in unsortedChildren)
            {
                if (node is DependantNode depNode && depNode.IsValid)
                {
                    // A failed dependant is logged and skipped, and the preview continues with the
                    // other nodes.
                    if (!depNode.FillWithPreview(ref tempCurves))
                        Logger.Error("Cannot generate preview for dependant: " + depNode.RhinoId);
                }
            }

            return tempCurves.Values;
        }

        public override NodeSemantic GetNodeSemantic() => NodeSemantic.BaseCurve;

        public override GeometryUnion CreateGeometryForSemantic(GeometrySemantic semantic, string size)
        {
            // Only generic geometry is produced. Any other semantic, or a size with no cached
            // curve, yields Invalid.
            if (semantic != GeometrySemantic.Generic)
                return GeometryUnion.Invalid;

            Curve crv = GetCachedCurve(size);
            if (crv is null)
                return GeometryUnion.Invalid;

            return new(crv);
        }
    }
}
