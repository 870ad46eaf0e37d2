/*
 * Base class for a tree of pattern nodes, each bound to a Rhino document object by RhinoId and to
 * its parent by ParentObjectId. Children are kept as a list of ids and resolved through
 * NodeRegistry using DocId. A node caches its curve plus graded copies per size; a missing size is
 * filled by evaluating the node without children, and the grade stacking offset is applied on
 * request. EvaluateChildren evaluates every node before its own descendants. A static queue shared
 * by all nodes defers evaluation until LateEvaluation. Write and Read persist ids, part names,
 * color override, grade-like group and the upper flag, with version checks on read.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Diagnostics;
using Rhino.UI;
using IxdeTo.Grade;
using Rhino.Display;
using Rhino.Input.Custom;
using System.Linq;

namespace IxdeTo
{
    public abstract class PatternNode : IEquatable<PatternNode>
    {
        /// <summary>
        /// Shared by every node in every document; the pre-increment in SetProgressiveId makes the
        /// first id 1 after a reset to 0.
        /// </summary>
        private static int s_currentMaxId = 0;

        /// <summary>
        /// Breadth first is important in evaluation because some nodes are not IEvaluable as other (ex: intersect node)
        /// as we can evaluate them, so they are evaluated later.
        /// </summary>
        private static List<PatternNode> s_lateEvaluation = new List<PatternNode>();
        /// <summary>
        /// Mirrors s_lateEvaluation for membership tests; both are always cleared together. Lookups
        /// use the RhinoId-based equality below.
        /// </summary>
        private static HashSet<PatternNode> s_lateEvaluationSet = new HashSet<PatternNode>();

        #region properties

        private Guid m_rhinoId = Guid.Empty;
        private List<Guid> m_dependant = new List<Guid>();
        private Guid m_parentObjectId = Guid.Empty;
        private HashSet<string> m_partNames = new HashSet<string>();
        /// <summary>
        /// Keyed by the size name after GradeLikeGroup mapping, not the size that was requested.
        /// </summary>
        private Dictionary<string, Curve> m_gradedCache = new Dictionary<string, Curve>();
        private bool m_isUpper = true;
        protected string m_gradeLike = "";
        /// <summary>
        /// True only while EvaluateWithoutChildren runs, which makes EvaluateChildren return
        /// without doing anything.
        /// </summary>
        private bool m_bfsEvaluation = false;
        private Curve m_cachedCurve;
        private bool m_isValid;
        /// <summary>
        /// Consumed by SetVisibility, which queues the node and clears the flag, and by
        /// ObjectUnlocked, which evaluates immediately.
        /// </summary>
        protected bool m_requireReevaluation = false;
        private bool m_hasOverrideColor;
        private System.Drawing.Color m_overrideColor;

        public string NodeName
        {
            get
            {
                return GenerateName();
            }
        }

        /// <summary>
        /// Reference to the RhinoDoc usind the RhinoDoc-to-PatternNode Id registry
        /// </summary>
        public uint DocId { get; internal set; }

        /// <summary>
        /// Get the <see cref="RhinoDoc"/> stored by the referenced DocId (RhinoDoc-to-PatternNode registry)
        /// </summary>
        public RhinoDoc GetDoc()
        {
            return Utility.GetDocFromId(DocId);
        }

        public Guid RhinoId
        {
            get
            {
                return m_rhinoId;
            }
            protected set
            {
                // The setter moves the node's NodeUserData to the new object. It removes the data
                // from the previous object, then attaches it to the new one, creating it if
                // absent, and commits each change. If an object cannot be found in the document,
                // only the field changes.
                if (m_rhinoId == value)
                    return;
                var doc = GetDoc();
                var userDataType = NodeUserData.ActualType;
                if (m_rhinoId != Guid.Empty)
                {
                    var prevObj = Utility.FindObject(doc, m_rhinoId);
                    if (prevObj != null)
                    {
                        var userData = prevObj.Attributes.UserData.Find(userDataType);
                        if (userData != null)
                        {
                            prevObj.Attributes.UserData.Remove(userData);
                            prevObj.CommitChanges();
                        }
                    }
                }
                m_rhinoId = value;
                if (m_rhinoId != Guid.Empty)
                {
                    var newObj = Utility.FindObject(doc, m_rhinoId);
                    if (newObj != null)
                    {
                        var userDataObj = newObj.Attributes.UserData.Find(userDataType) as NodeUserData;
                        if (userDataObj == null)
                        {
                            userDataObj = NodeUserData.Create(this);
                            newObj.Attributes.UserData.Add(userDataObj);
                        }
                        userDataObj.SetNode(this);
                        newObj.CommitChanges();
                    }
                }
            }
        }

        protected internal void ChangeId(List<PatternNode> nodes, Dictionary<Guid, Guid> substitutedIds)
        {
            // If the node's own id has no substitute, a warning is logged and nothing is changed,
            // children included.
            if (!substitutedIds.ContainsKey(RhinoId))
            {
                Logger.Warning(I18n.Tr("A node with the following ID could not be remapped with a new ID") + ": " + RhinoId.ToString());
                return;
            }
            var id = substitutedIds[RhinoId];
            // Children outside the given node set are dropped from this node's list; those inside
            // it have their ancestor ids remapped.
            foreach (var child in GetDependants<DependantNode>())
            {
                if (!nodes.Contains(child))
                {
                    RemoveDependent(child);
                }
                else
                {
                    child.UpdateAncestors(substitutedIds);
                }
            }

            if (Dependant.Count != 0)
            {
                foreach (var substitutedId in substitutedIds)
                {
                    // Cause the dependant sorting act on the hash value, we have to remove and add the element back.
                    if (Dependant.Remove(substitutedId.Key))
                        Dependant.Add(substitutedId.Value);
                }
            }
            // The new id is assigned last, so the setter moves the user data after the dependant
            // list is already consistent.
            RhinoId = id;
        }

        protected internal virtual bool UpdateAncestors(Dictionary<Guid, Guid> substitutedIds)
        {
            // Returns true only when the parent id was remapped; subclasses can extend this to
            // remap other ancestors.
            bool needUpdate = false;
            if (substitutedIds.ContainsKey(ParentObjectId))
            {
                ParentObjectId = substitutedIds[ParentObjectId];
                needUpdate = true;
            }
            return needUpdate;
        }

        /// <summary>
        /// Automatically generated number, used to save progressive id in the registry
        /// </summary>
        public int ProgressiveId { get; set; } = -1;

        protected internal void SetProgressiveId()
        {
            // Increments the current global progressive ID number
            ProgressiveId = ++s_currentMaxId;
        }

        internal static void ResetProgressiveId()
        {
            // Resets the current global progressive ID number
            s_currentMaxId = 0;
        }

        /// <summary>
        /// Is this node part of the upper part of the grade.
        /// </summary>
        public bool IsUpper
        {
            get
            {
                return m_isUpper;
            }
            set
            {
                m_isUpper = value;
                ClearGradedCache();
            }
        }

        /// <summary>
        /// Tells grade to use this to grade with.
        /// </summary>
        public string GradeLikeGroup
        {
            get
            {
                return m_gradeLike;
            }
            set
            {
                m_gradeLike = value;
                ClearGradedCache();
            }
        }

        public bool IsValid
        {
            get
            {
                return m_isValid;
            }
            internal set
            {
                m_isValid = value;
            }
        }

        public List<Guid> Dependant
        {
            get
            {
                return m_dependant;
            }
        }

        /// <summary>
        /// Gets the pattern dependant nodes in the dependancy matrix.
        /// </summary>
        public List<T> GetDependants<T>(bool recursive = true) where T : DependantNode
        {
            var childrenList = new List<T>();
            foreach (var childId in m_dependant)
            {
                var patternChild = NodeRegistry.Get(DocId, childId);
                var nodeChild = patternChild as T;
                if (nodeChild != null)
                {
                    childrenList.Add(nodeChild);
                    if (recursive)
                        childrenList.AddRange(patternChild.GetDependants<T>());
                }
            }
            return childrenList;
        }

        public Guid ParentObjectId
        {
            get
            {
                return m_parentObjectId;
            }
            protected internal set
            {
                // Assigning the node's own id as its parent throws, which prevents the simplest
                // cycle.
                if (value == RhinoId)
                    throw new System.Exception("Cannot add an ancestor with the same ID as the object itself!");
                m_parentObjectId = value;
            }
        }

        #endregion properties

        #region function
        protected PatternNode(RhinoDoc doc = null)
        {
            // Sets the registry to map the document to its memonic name or to save the default value
            if (doc != null)
                DocId = Utility.GetIdFromDoc(doc);
            else
                DocId = int.MaxValue;
            IsValid = false;
            IsVisible = true;
        }

        protected PatternNode(RhinoDoc doc, Guid externalObj)
        {
            // Sets the registry to map the document to its memonic name or to save the default value
            if (doc != null)
                DocId = Utility.GetIdFromDoc(doc);
            else
                DocId = int.MaxValue;
            RhinoId = externalObj;
            IsVisible = true;
            IsValid = true;
        }

        protected internal PatternNode FindDescendant (Guid id)
        {
            // Direct dependants are checked first, then each child's subtree depth-first.
            // Unresolvable ids are logged and skipped, and null means no match.
            int index = m_dependant.FindIndex(x => x == id);
            if (index != -1)
                return NodeRegistry.Get(DocId, m_dependant[index]);

            foreach (var child in m_dependant)
            {
                var childNode = NodeRegistry.Get(DocId, child);
                if (childNode != null)
                {
                    var node = childNode.FindDescendant(id);
                    if (node != null)
                        return node;
                }
                else
                    Logger.Error($"Cannot find dependant node with guid {child.ToString()}");
            }
            return null;
        }

        public bool IsChainUpNodeType
        {
            get
            {
                return this is NotchNode || this is SmoothCornerNode || this is SizeCodeNode;
            }
        }

        /// <summary>
        /// Adds a child to the tree.
        /// </summary>
        public void AddChild(PatternNode child)
        {
            // The parent id is set even when the child was already listed, because AddDependent
            // only skips adding the duplicate entry.
            AddDependent(child);
            child.ParentObjectId = RhinoId;
        }

        /// <summary>
        /// Add a node object to this ancestor
        /// </summary>
        /// <returns>True if actually added</returns>
        public bool AddDependent(PatternNode dep)
        {
            // A repeated id is ignored and returns false; an id equal to this node's id throws.
            if (m_dependant.FindIndex(x => x == dep.RhinoId) == -1)
            {
                if (dep.RhinoId == this.RhinoId)
                    throw new System.Exception("Cannot add an ancestor with the same ID as the object itself!");
                m_dependant.Add(dep.RhinoId);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replace an ancestor with another
        /// </summary>
        public void ReplaceChild(PatternNode child, Guid oldGuid)
        {
            if (ReplaceDependent(child, oldGuid))
                child.ParentObjectId = RhinoId;
        }

        public bool ReplaceDependent(PatternNode dep, Guid oldGuid)
        {
            // The new id is added if the old entry was removed, or if the old id is Guid.Empty
            // even when no empty entry was present.
            if (m_dependant.Remove(oldGuid) || oldGuid == Guid.Empty)
                return AddDependent(dep);
            return false;
        }

        /// <summary>
        /// Removes a dependent node from the dependant list and removes its parent object id.
        /// </summary>
        public bool RemoveDependent(PatternNode dep)
        {
            // Only the first entry matching dep.RhinoId is removed, and dep's own ParentObjectId
            // is left as it was.
            var id = Dependant.FindIndex(x => x == dep.RhinoId);
            if (id > -1)
            {
                m_dependant.RemoveAt(id);
                return true;
            }
            return false;
        }

        protected Vector3d GetStackingVector(string size)
        {
            // Returns a zero offset when no grading table exists; otherwise the size is first
            // mapped through GradeLikeGroup.
            var grading = GradeProcessor.FromDocId(DocId);
            if (grading.Table == null)
                return Vector3d.Zero;
            string mapped = size;
            if (!string.IsNullOrWhiteSpace(GradeLikeGroup))
            {
                mapped = grading.GetMappedSize(size, GradeLikeGroup);
            }
            return grading.GetStackOffset(mapped);
        }

        /// <summary>
        /// Returns the cached curve, gradation may happen if needed and the stacking translation is applied.
        /// </summary>
        public Curve GetCachedCurve(string targetSize = "")
        {
            return GetPureCachedCurve(targetSize, true);
        }

        /// <summary>
        /// A copy of the cached curve, which the caller may change freely.
        /// </summary>
        public Curve GetCachedCurveClone(string targetSize = "")
        {
            return GetCachedCurve(targetSize)?.DuplicateCurve();
        }

        internal protected Curve GetPureCachedCurve(string targetSize, bool applyStacking = false)
        {
            // The base curve is loaded lazily from the document object, and only if that object is
            // a curve.
            if (m_cachedCurve == null)
            {
                // The Rhino Document should never be null right after an evaluation.
                var obj = Utility.FindObject(GetDoc(), RhinoId);
                if (obj != null && obj.ObjectType == ObjectType.Curve)
                    m_cachedCurve = obj.Geometry as Curve;
            }
            // With no size, the cached instance itself is returned, not a copy.
            if (string.IsNullOrEmpty(targetSize))
                return m_cachedCurve;
            // Missing grading data or an invalid table logs an error and falls back to the
            // ungraded curve.
            if (!GradeProcessor.ExistsForDocId(DocId))
            {
                Logger.Error("Trying to get a curve for size " + targetSize + " without any grading information");
                return m_cachedCurve;
            }
            var grading = GradeProcessor.FromDocId(DocId);
            if (grading.Table == null)
            {
                Logger.Error("Trying to get a curve for size " + targetSize + " with invalid grading table");
                return m_cachedCurve;
            }
            string mapped = targetSize;
            if (!string.IsNullOrWhiteSpace(GradeLikeGroup))
            {
                mapped = grading.GetMappedSize(targetSize, GradeLikeGroup);
            }
            if (!m_gradedCache.ContainsKey(mapped))
            {
                // Evaluating for the mapped size is expected to fill the graded cache through
                // CacheCurve; if evaluation fails, the ungraded curve is returned.
                if (!EvaluateWithoutChildren(mapped))
                    return m_cachedCurve;
            }

            // The graded curve is duplicated so the stacking translation never moves the cached
            // copy.
            var gradedCrv = m_gradedCache[mapped].DuplicateCurve();
            if (applyStacking)
                gradedCrv.Translate(grading.GetStackOffset(mapped));
            return gradedCrv;
        }

        private void InvalidateParts()
        {
            // Marks every part this node belongs to for redraw.
            if (m_partNames.Count > 0)
            {
                var partManager = IxdeTo.Parts.PartManager.AcquireFromDocId(DocId);
                foreach (var partName in m_partNames)
                {
                    partManager.Acquire(partName).RequiresRedraw = true;
                }
            }
        }

        /// <summary>
        /// if targetSize is empty, you should use CacheMainCurve instead.
        /// </summary>
        protected void CacheCurve(Curve crv, string targetSize = "")
        {
            // An empty size stores a copy as the main curve, drops every graded copy and
            // invalidates parts. Any other size stores crv itself, reusing the main curve's
            // domain, and a null crv stores the main curve instead; both sized cases expect the
            // main curve to be cached already.
            if (string.IsNullOrEmpty(targetSize))
            {
                // Cache and keep the original curve!
                m_cachedCurve = crv.DuplicateCurve();
                m_gradedCache.Clear();
                InvalidateParts();
            }
            else
            {
                if (crv != null)
                    crv.Domain = m_cachedCurve.Domain; // Keep Contiguous Curve Domain
                else
                    crv = m_cachedCurve;
                m_gradedCache[targetSize] = crv;
            }
        }

        /// <summary>
        /// Clear the cache for this curve. Warning cannot be undone.
        /// </summary>
        public virtual void ClearGradedCache()
        {
            // Clearing spreads down the tree, since each dependant clears its own dependants and
            // also drops its extended-curve cache.
            m_gradedCache.Clear();
            foreach (var id in Dependant)
            {
                if (id != Guid.Empty)
                {
                    var node = NodeRegistry.Get<DependantNode>(DocId, id);
                    if (node != null)
                    {
                        node.ClearGradedCache();
                        node.ClearExtendedCurvesCache();
                    }
                }
            }
        }

        public HashSet<GradeGroup> GetGradingGroups()
        {
            // Base curve nodes gather groups from the centers their anchor rule uses, and
            // dependant nodes take the union of their ancestors' groups; any other node returns an
            // empty set.
            var grading = GradeProcessor.FromDocId(DocId);
            var usedGroups = new HashSet<GradeGroup>();
            var baseNode = this as BaseCurveNode;
            if (baseNode != null)
            {
                foreach (var used in baseNode.AnchorRule.GetUsedCenter())
                {
                    var center = grading.GetCenter(used);
                    if (center != null)
                    {
                        var group = grading.Table.GetGroup(center.GradeLike);
                        if (group != null)
                            usedGroups.Add(group);
                    }
                }
            }
            else
            {
                var depNode = this as DependantNode;
                if (depNode != null)
                {
                    var ancestors = depNode.GatherAncestors();
                    foreach (var ancestor in ancestors)
                    {
                        usedGroups.UnionWith(ancestor.GetGradingGroups());
                    }
                }
            }
            return usedGroups;
        }

        public RhinoObject GetParentObject(RhinoDoc doc)
        {
            return Utility.FindObject(doc, ParentObjectId);
        }

        public PatternNode GetParentNode()
        {
            return NodeRegistry.Get(DocId, ParentObjectId);
        }

        public Curve GetParentGeometry(string size = "", bool applyStacking = true)
        {
            // Returns null when the parent is not registered; unlike EvaluateNode callers, the
            // default here applies stacking.
            var parent = NodeRegistry.Get(DocId, ParentObjectId);
            if (parent == null)
                return null;
            return parent.GetPureCachedCurve(size, applyStacking);
        }

        internal virtual void ObjectDeleted(RhinoDoc doc, Rhino.DocObjects.RhinoObject obj)
        {
            // Verify for parent adn dependant ids to keep a stable tree
            var parent = NodeRegistry.Get(DocId, ParentObjectId);
            // Only the parent's list entry is removed; ParentObjectId is kept, so ObjectRestored
            // can find the parent and re-add the node through AddChild.
            if (parent != null)
                parent.RemoveDependent(this);

            InvalidateParts();
            LostObjectConnection(doc);
        }

        internal virtual void ObjectRestored(RhinoDoc doc)
        {
            // Verify for parent and dependant ids to keep a stable tree
            var parent = NodeRegistry.Get(DocId, ParentObjectId);
            if (parent != null)
                parent.AddChild(this);

            InvalidateParts();
            RestoredObjectConnection(doc);
        }

        internal void ObjectUnlocked()
        {
            // Evaluates this node and its children at once; the flag is not cleared here.
            if (m_requireReevaluation)
            {
                // Object was replaced and its intersections were done on an invisible object
                // trigger evaluation now that it is visible again.
                EvaluateNode();
            }
        }

        protected void EvaluateChildren(RhinoDoc doc, string targetGradeSize)
        {
            if (m_bfsEvaluation)
                return;

            var toEval = new List<PatternNode>();
            var set = new HashSet<Guid>();
            // For a parent with dependants A and B, where A has child A1, the list becomes [A1, A,
            // B], so the reverse loop evaluates B, A, A1, and each node runs before its
            // descendants.
            GetChildrenBreadthFirst(doc, ref toEval, ref set);
            // The last child is the deepest level child
            for (int i = toEval.Count - 1; i >= 0; --i)
            {
                var patternNode = toEval[i];
                // Nodes whose document object no longer exists are skipped.
                if (Utility.FindObject(doc, patternNode.RhinoId) != null)
                {
                    patternNode.EvaluateWithoutChildren(targetGradeSize);
                }
            }
        }

        protected internal void GetChildrenBreadthFirst(RhinoDoc doc, ref List<PatternNode> childList, ref HashSet<Guid> childSet)
        {
            // A child is appended after its own subtree and recorded in the set, so a node
            // reachable through two parents is collected once.
            foreach (var dependantID in Dependant)
            {
                if (!childSet.Contains(dependantID))
                {
                    var child = NodeRegistry.Get(doc, dependantID);
                    if (child != null)
                    {
                        if (child.Dependant.Count != 0)
                        {
                            child.GetChildrenBreadthFirst(doc, ref childList, ref childSet);
                        }
                        childSet.Add(child.RhinoId);
                        childList.Add(child);
                    }
                }
            }
        }

        internal static void LateEvaluation(bool isUndo)
        {
            // On undo the queue is discarded without evaluating anything.
            if (isUndo)
            {
                FlushLateEvaluation();
            }
            else
            {
                try
                {
                    // An exception stops the remaining nodes from evaluating, but the finally
                    // block always empties the queue and its set.
                    PatternUtility.SortBreadthFirst(s_lateEvaluation);
                    foreach (var node in s_lateEvaluation)
                    {
                        node.EvaluateWithoutChildren();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error($"Exception evaluating node {ex.Message}\n{ex.StackTrace}");
                }
                finally
                {
                    s_lateEvaluation.Clear();
                    s_lateEvaluationSet.Clear();
                }
            }
        }

        internal static void FlushLateEvaluation()
        {
            s_lateEvaluation.Clear();
            s_lateEvaluationSet.Clear();
        }

        protected void EnqueueForLateEvaluation()
        {
            // A node already queued is not queued again, and neither are its descendants.
            if (s_lateEvaluationSet.Contains(this))
                return; // already in the queue

            var tempChildList = new List<PatternNode>();
            var tempChildSet = new HashSet<Guid>();
            var doc = GetDoc();
            GetChildrenBreadthFirst(doc, ref tempChildList, ref tempChildSet);

            s_lateEvaluation.Add(this);
            s_lateEvaluationSet.Add(this);

            // Descendants are appended in reverse collection order, skipping any already queued;
            // LateEvaluation sorts the whole queue again before it runs.
            for (int i = tempChildList.Count - 1; i >= 0; --i)
            {
                var node = tempChildList[i];
                if (!s_lateEvaluationSet.Contains(node))
                {
                    s_lateEvaluation.Add(node);
                    s_lateEvaluationSet.Add(node);
                }
            }
        }

        /// <summary>
        /// Evaluates without children, used for bfs evaluation only.
        /// Do not use in other situation as it will break the processing.
        /// </summary>
        internal bool EvaluateWithoutChildren(string size = "")
        {
            // The flag is reset in finally so a throwing evaluation cannot leave the node stuck in
            // breadth-first mode.
            m_bfsEvaluation = true;
            try
            {
                return EvaluateNode(size);
            }
            finally
            {
                m_bfsEvaluation = false;
            }
        }

        #endregion function

        #region IArchivable
        protected internal virtual void Write(IOutputArchive archive, uint version)
        {
            // Field order must match Read exactly; the override color is stored as an HTML color
            // string.
            archive.WriteGuid(RhinoId);
            archive.WriteGuid(ParentObjectId);
            archive.WriteGuidArray(m_dependant);
            archive.WriteStringArray(m_partNames);
            archive.WriteBool(m_hasOverrideColor);
            archive.WriteString(System.Drawing.ColorTranslator.ToHtml(m_overrideColor));
            archive.WriteString(m_gradeLike);
            archive.WriteBool(IsUpper);
        }

        protected internal virtual void Read(IInputArchive archive, uint version)
        {
            // Assigning RhinoId through the setter attaches user data to the loaded object, and
            // the ParentObjectId setter throws if the stored parent equals the node's own id.
            RhinoId = archive.ReadGuid();
            ParentObjectId = archive.ReadGuid();
            m_dependant = new List<Guid>(archive.ReadGuidArray());
            foreach (string partName in archive.ReadStringArray())
            {
                // Null entries are skipped, and names pass through AddPartName so they are
                // sanitized the same way as at runtime.
                if (partName != null)
                    AddPartName(partName);
            }
            // Older archives lack later fields: the color needs version 3 or higher, the
            // grade-like group 5 or higher and the upper flag 6 or higher; otherwise the defaults
            // are kept.
            if (version > 2)
            {
                m_hasOverrideColor = archive.ReadBool();
                m_overrideColor = System.Drawing.ColorTranslator.FromHtml(archive.ReadString());
            }
            if (version > 4)
            {
                m_gradeLike = archive.ReadString();
            }
            if (version > 5)
            {
                // The IsUpper setter also clears the graded cache of this node and its dependants.
                IsUpper = archive.ReadBool();
            }
        }
        #endregion IArchivable

        public bool SupportSemantic(NodeSemantic semantic)
        {
            // Semantics are combined as flags, so this is true when any bit is shared with the
            // node's semantic.
            return (GetNodeSemantic() & semantic) != NodeSemantic.Invalid;
        }

        public virtual bool SetPartialization(double startParam, double endParam)
        {
            // The base accepts any range without storing it; subclasses that support
            // partialization override this.
            return true;
        }

        public virtual bool GetPartializationParams(out double startParam, out double endParam)
        {
            startParam = 0;
            endParam = 0;
            return false;
        }

        public string GenerateNodeName() { return GenerateName(); }

        public string[] GetPartNames()
        {
            // Returns a copy, so callers cannot change the node's set.
            var partNames = new string[m_partNames.Count];
            m_partNames.CopyTo(partNames);
            return partNames;
        }

        public bool BelongToPart(string name)
        {
            // The name is sanitized first so it matches the stored form.
            name = IxdeTo.Parts.PartManager.SanitizePartName(name);
            return m_partNames.Contains(name);
        }

        internal virtual bool AddPartName(string partName)
        {
            partName = IxdeTo.Parts.PartManager.SanitizePartName(partName);
            if (!m_partNames.Contains(partName))
            {
                m_partNames.Add(partName);
            }
            // Returns true whether or not the name was already present.
            return true;
        }

        internal bool RemovePartName(string partName)
        {
            partName = IxdeTo.Parts.PartManager.SanitizePartName(partName);
            return m_partNames.Remove(partName);
        }

        public bool IsVisible { get; private set; }

        public virtual void SetVisibility(bool isVisible)
        {
            // IsVisible is recorded even when the document object is missing; in that case the
            // node is only marked invalid.
            IsVisible = isVisible;
            var doc = GetDoc();
            var rhinoObj = Utility.FindObject(doc, RhinoId);
            if (rhinoObj == null)
            {
                IsValid = false;
                return;
            }
            // Attributes change only when the object's layer is visible, and showing also resets
            // the object mode to Normal.
            if (doc.Layers[rhinoObj.Attributes.LayerIndex].IsVisible)
            {
                if (rhinoObj.Attributes.Visible != isVisible)
                {
                    rhinoObj.Attributes.Visible = isVisible;
                    if (isVisible)
                        rhinoObj.Attributes.Mode = ObjectMode.Normal;
                    rhinoObj.CommitChanges();
                }
                // A reevaluation flagged while hidden is queued for late evaluation and the flag
                // is cleared.
                if (isVisible && m_requireReevaluation)
                {
                    // This object changed in size while it was hidden
                    // Now it is visible again, we need to re-evaluate
                    EnqueueForLateEvaluation();
                    m_requireReevaluation = false;
                }
            }
        }

        public bool HasOverrideColor
        {
            get
            {
                return m_hasOverrideColor;
            }
        }

        public void SetOverrideColor(System.Drawing.Color col)
        {
            System.Drawing.Color extractedColor = ExtractNodeColor();
            // A color with the same ARGB value as the extracted color removes the override, e.g.
            // picking the parent's own color again; the previous override value stays stored but
            // unused.
            if (col.ToArgb() == extractedColor.ToArgb())
            {
                m_hasOverrideColor = false;
            }
            else
            {
                m_hasOverrideColor = true;
                m_overrideColor = col;
            }
            InvalidateParts();
        }

        public System.Drawing.Color GetNodeColor()
        {
            if (m_hasOverrideColor)
                return m_overrideColor;
            return ExtractNodeColor();
        }

        public System.Drawing.Color GetDefaultNodeColor()
        {
            return ExtractNodeColor();
        }

        protected abstract System.Drawing.Color ExtractNodeColor();

        protected internal abstract string GenerateName();
        public abstract void LostObjectConnection(RhinoDoc doc);
        protected internal abstract void RestoredObjectConnection(RhinoDoc doc);
        public abstract bool EvaluateNode(string targetSize = "");
        public abstract Curve GetFullCurve();

        protected internal abstract void UnlinkFromAncestor(PatternNode node);
        protected internal abstract void RelinkAncestor(PatternNode node);

        internal virtual void ParentLinetypeChanged(RhinoObject parent, ObjectLinetypeSource source, int linetypeIndex)
        {
        }

        protected internal abstract void ObjectReplaced(RhinoDoc doc, RhinoObject oldObject, RhinoObject newObject);

        internal abstract void CleanupTransientStates();
        internal abstract bool HasCircularDependancy();

        /// <summary>
        /// Factory method to create geometry union for a given node semantic
        /// </summary>
        public abstract GeometryUnion CreateGeometryForSemantic(GeometrySemantic semantic, string size);

        public abstract NodeSemantic GetNodeSemantic();

        #region IEquatable

        /// <summary>
        /// Hashing and equality use RhinoId only, so any two nodes that still have Guid.Empty
        /// compare equal, including in the late-evaluation set.
        /// </summary>
        public override int GetHashCode()
        {
            return RhinoId.GetHashCode();
        }
        public bool Equals(PatternNode other)
        {
            return RhinoId.Equals(other.RhinoId);
        }

        #endregion IEquatable
    }
}
