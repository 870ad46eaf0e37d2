using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Display;

namespace IxdeTo
{
    //  This class is the first step after JPatternNode to derive various cases.
    //  First of all, every dependant node is different because their mathematical constraints are different with respect to every base line.
    //  For example a vertical line that goes guiding through a base line must be of fixed length and a completely new class derived from this must be implemented for it.
    public abstract class DependantNode : PatternNode, IDisposable, IIntersectable
    {
        //  When a dependant node replaces its geometry, the object replace event is raised and causes other calls to the program. 
        //  This boolean is to avoid multiple calls.
        protected bool m_objectReplacing = false;
        //  A boolean indicating if this object has its ObjectReplace event raised. This is to avoid the subsequent redo and delete events raised by the
        //  redo with the same serial number (it's the same event really).
        protected bool m_justReplaced = false;
        //  A stack of previous serial numbers of this rhino object. It is used to guess the operation done by the user using redo and undo.
        Stack<uint> m_lastSerialNumber = new Stack<uint>();
        
        /// <summary>
        /// Holds extended curves for this node; it is created once with the node and never
        /// replaced.
        /// </summary>
        public ExtendedCurvesCache ExtendedCurvesCache { get; } = new ExtendedCurvesCache();

        protected DependantNode(RhinoDoc doc = null)
            : base(doc)
        {
        }

        protected internal abstract bool FillWithPreview(ref Dictionary<Guid, Curve> previewList);

        protected abstract DependantNode CloneNode();

        protected Guid AddCurve(RhinoDoc doc, Curve curve, Rhino.DocObjects.ObjectAttributes attr, string size)
        {
            // The curve is cached for every size, but only the plain size reaches the document.
            CacheCurve(curve, size);
            if (string.IsNullOrEmpty(size))
            {
                attr.LayerIndex = doc.Layers.CurrentLayer.Index;
                return doc.Objects.Add(curve, attr);
            }

            throw new Exception("You are trying to grade a node that has not yet been evaluated");
        }

        protected bool ReplaceCurve(RhinoDoc doc, Guid id, Curve curve, string size, bool cache = true, bool bringToFront = false)
        {
            if (cache)
                CacheCurve(curve, size);

            if (!string.IsNullOrEmpty(size))
                return true;
            // Events raised by Replace are marked as self-caused through this flag. The old value
            // is restored afterwards so nested replacements keep the outer state.
            bool oldValue = m_objectReplacing;
            m_objectReplacing = true;
            bool result = doc.Objects.Replace(id, curve);
            m_objectReplacing = oldValue;
            if (bringToFront)
            {
                RhinoObject obj = Utility.FindObject(doc, id);
                if (obj != null)
                {
                    // Setting the display order to the object count puts this object above every
                    // existing object.
                    obj.Attributes.DisplayOrder = doc.Objects.Count;
                    doc.Objects.ModifyAttributes(obj.Id, obj.Attributes, true);
                }
            }
            // A failed replace or a hidden node marks the node for a later re-evaluation.
            if (!result || !IsVisible)
                m_requireReevaluation = true;
            return result;
        }

        /// <summary>
        /// Original function has been used now only for measurement labels. If used for other things it might not work as it is supposed to.
        /// </summary>
        protected bool ReplaceText(RhinoDoc doc, Guid id, TextEntity text)
        {
            // Same guard as ReplaceCurve, so the text replacement is not taken for a user edit.
            bool oldValue = m_objectReplacing;
            m_objectReplacing = true;
            bool result = doc.Objects.Replace(id, text);
            m_objectReplacing = oldValue;
            return result;
        }

        protected static bool DeleteCurve(RhinoDoc doc, Guid id)
        {
            return Utility.DeleteRhinoObject(doc, id);
        }
        
        protected internal override void ObjectReplaced(RhinoDoc doc, RhinoObject oldObject, RhinoObject newObject)
        {
            if (!m_objectReplacing)
            {
                // Edits the user makes outside this node also update the plain-size cache.
                if (newObject.Id == RhinoId && newObject.ObjectType == ObjectType.Curve)
                    CacheCurve(newObject.Geometry as Curve, string.Empty);

                //  If new runtime serial number is higher this that the object has been restored (undone), otherwise the object is created
                //  (the redo operation).
                //  NOTE: if we have just implemented an edit that changes the geometry of a basic line we might loose this severity indication.
                //        This would lead us to the wrong assumption that the operation performed has been an undo. In order to solve this
                //        problem, this object stores a stack of previous runtime serial numbers. So, if the object has been undone, the previous
                //        serial number is stored in the stack. Instead, if the object has been redone, its last serial number is removed from
                //        the stack.
                if (oldObject.RuntimeSerialNumber < newObject.RuntimeSerialNumber)
                {
                    //  If there is a previous serial number and we are redoing the current operation then most likely this is one of those cases
                    //  in which the node has been redone.
                    if (m_lastSerialNumber.Count != 0 && newObject.RuntimeSerialNumber == m_lastSerialNumber.Peek())
                    {
                        // The serial number matches the one saved at undo time, so this is a redo
                        // of that same change.
                        m_lastSerialNumber.Pop();
                        OnRedo();
                    }
                    else
                    {
                        // The guard stops the replace raised by EvaluateNode from coming back in
                        // here. The saved history is cleared because a fresh edit makes earlier
                        // redo states unreachable.
                        m_objectReplacing = true;
                        IsValid = EvaluateNode();
                        m_objectReplacing = false;
                        m_lastSerialNumber.Clear();
                    }
                }
                else
                {
                    // A lower new serial number is taken as an undo; the old number is saved so
                    // that a later redo can be recognized.
                    m_lastSerialNumber.Push(oldObject.RuntimeSerialNumber);
                    OnUndo();
                }

                // Marks the replace so that the following delete and restore events for the same
                // change are skipped.
                m_justReplaced = true;
            }
        }

        internal sealed override bool HasCircularDependancy()
        {
            foreach (PatternNode ancestor in GatherAncestors())
            {
                // An ancestor that is also listed as a dependant closes a cycle.
                if(ancestor != null && Dependant.Contains(ancestor.RhinoId))
                    return true;
            }
            return false;
        }

        internal override void ObjectDeleted(RhinoDoc doc, RhinoObject obj)
        {
            //  If this node has been just replaced, then the object deleted event is triggered as well
            //  as the object replace event. We ignore this deletion event.
            if (m_justReplaced)
                return;
            if (!m_objectReplacing)
            {
                // Add to a list the node that will actually loose its ancestor and then call the base class implementation.
                // An overriden version of ObjectDeleted will handle this and will decide what to to what node.
                DeleteChecker.Get().AddNode(obj, doc);
                base.ObjectDeleted(doc, obj);
            }
        }

        internal override void ObjectRestored(RhinoDoc doc)
        {
            //  This might be redundant.
            if (m_justReplaced)
            {
                // The flag is consumed by the first restore after a replace, so later restores are
                // handled normally.
                m_justReplaced = false;
                return;
            }
            if (!m_objectReplacing)
                base.ObjectRestored(doc);
        }

        /// <summary>
        /// Resets the replace guards in case an event sequence ended without clearing them.
        /// </summary>
        internal sealed override void CleanupTransientStates()
        {
            m_justReplaced = false;
            m_objectReplacing = false;
        }

        public sealed override void LostObjectConnection(RhinoDoc doc)
        {
            // On disconnect the node is first marked invalid, then removed from every ancestor,
            // and then its dependants are told they have lost this ancestor.
            // RestoredObjectConnection reverses the same steps.
            IsValid = false;
            foreach (PatternNode ancestor in GatherAncestors())
            {
                ancestor.RemoveDependent(this);
            }
            foreach (Guid dependantId in Dependant)
            {
                PatternNode ap = NodeRegistry.Get(doc, dependantId);
                if (ap != null)
                    ap.UnlinkFromAncestor(this);
            }
        }

        protected internal sealed override void RestoredObjectConnection(RhinoDoc doc)
        {
            IsValid = true;
            foreach (PatternNode ancestor in GatherAncestors())
            {
                ancestor.AddDependent(this);
            }
            foreach (Guid dependantId in Dependant)
            {
                PatternNode ap = NodeRegistry.Get(doc, dependantId);
                if (ap != null)
                {
                    ap.RelinkAncestor(this);
                }
            }
        }

        protected internal override void UnlinkFromAncestor(PatternNode node)
        {
            Logger.Info("Dependent object has lost connection with its base lines");
            IsValid = false;
        }

        protected internal override void RelinkAncestor(PatternNode node)
        {
            IsValid = true;
        }

        protected abstract void FillWithSpecificAncestors(List<PatternNode> ancestors);

        /// <summary>
        /// The base line comes first when it exists, followed by ancestors specific to the
        /// subclass. Ancestors that cannot be found are left out, so the list may be empty.
        /// </summary>
        public List<PatternNode> GatherAncestors()
        {
            List<PatternNode> ancestors = new List<PatternNode>();

            PatternNode parent = NodeRegistry.Get(DocId, ParentObjectId);
            if (parent != null)
                ancestors.Add(parent);
            FillWithSpecificAncestors(ancestors);
            return ancestors;
        }

        /// <summary>
        /// Every ancestor up the chain (ancestors of ancestors too), each once.
        /// </summary>
        public HashSet<PatternNode> GetAllAncestors()
        {
            var all = new HashSet<PatternNode>();
            var queue = new Queue<PatternNode>(GatherAncestors());
            while (queue.Count > 0)
            {
                PatternNode ancestor = queue.Dequeue();
                if (!all.Add(ancestor))
                    continue;
                if (ancestor is DependantNode dep)
                {
                    foreach (PatternNode next in dep.GatherAncestors())
                        queue.Enqueue(next);
                }
            }
            return all;
        }

        protected virtual void OnUndo() { }
        protected virtual void OnRedo() { }

        public enum ReplacementType
        {
            Simple,
            Join,
            MirrorAxisChange,
            Transform
        }
        /// <summary>
        /// Replaces the passed ancestor with a new one. It does all the connections needed to keep this node alive.
        /// Object's ancestors might change during its life, if so call the function GatherAncestors again. This
        /// function is thus useful because it keeps track of all the changes that might happen.
        /// </summary>
        public bool ReplaceAncestorNode(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type = ReplacementType.Simple)
        {
            // Each check returns before any change is made, so a rejected call leaves every node
            // untouched.
            if (newAncestor == null || newAncestor.RhinoId == Guid.Empty || !newAncestor.IsValid)
            {
                Logger.Error("New ancestor object is not a valid node");
                return false;
            }
            if (newAncestor.RhinoId == this.RhinoId)
            {
                Logger.Error("Object cannot be its own dependant!");
                return false;
            }
            if (!GatherAncestors().Contains(oldAncestor))
            {
                Logger.Error("Passed object isn't ancestor of this node");
                return false;
            }

            // If this doesn't the next step gets messy..
            foreach (DependantNode depNode in this.GetDependants<DependantNode>(true))
            {
                if (depNode.RhinoId == newAncestor.RhinoId)
                {
                    Logger.Error("New ancestor is dependant of this node, this would create a circular dependency!!");
                    return false;
                }
            }

            // All three nodes are captured before any change, so a failed replacement or
            // evaluation can restore them.
            Snapshot snapshotOld = Snapshot.Create(oldAncestor);
            Snapshot snapshotNew = Snapshot.Create(newAncestor);
            Snapshot snapshotDependency = Snapshot.Create(this);
            if (!ExecuteReplacement(oldAncestor, newAncestor, type) || !EvaluateNode())
            {
                Logger.Error("Node is not valid with new ancestors");
                snapshotOld.Restore();
                snapshotNew.Restore();
                snapshotDependency.Restore();
                return false;
            }
            return true;
        }

        //  Function used when the ancestor replacement is made by a node replace operation. The evaluate function will
        //  be called by somewhere else.
        public bool ReplaceAncestorWithoutEvaluation(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type = ReplacementType.Simple)
        {
            // If this doesn't the next step gets messy..
            foreach (DependantNode depNode in this.GetDependants<DependantNode>(true))
            {
                if (depNode.RhinoId == newAncestor.RhinoId)
                {
                    Logger.Error("New ancestor is dependant of this node, this would create a circular dependency!!");
                    return false;
                }
            }

            return ExecuteReplacement(oldAncestor, newAncestor, type);
        }

        protected abstract bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type);

        //  Retrieves the exact location within the parent node.
        protected virtual bool FromParamToPercentage(double startParam, double endParam, out double startField, out double endField)
        {
            // Both are 0 in case of risky control path.
            startField = 0;
            endField = 0;
            Curve parent = GetFullCurve();
            if (parent == null)
                return false;
            double lenght = parent.GetLength();
            // A parameter equal to LowestParameterValue means no bound, and its field stays 0. On
            // a curve of length 40, a start 10 along gives 0.25.
            if (startParam != GeometryUtility.LowestParameterValue)
                startField = parent.GetLength(new Interval(parent.Domain.Min, startParam)) / lenght;
            if (endParam != GeometryUtility.LowestParameterValue)
                endField = parent.GetLength(new Interval(parent.Domain.Min, endParam)) / lenght;
            return true;
        }

        #region Partialization related

        protected virtual Curve CreatePartializedGeometry(Curve fullCurve, double percentagePartialStart, double percentagePartialEnd)
        {
            fullCurve.GetLength();
            double startParam = fullCurve.Domain.Min;
            double endParam = fullCurve.Domain.Max;
            // -1 means no bound: the start becomes 0 and the end becomes 1, the whole curve. A
            // curve of length 40 cut to 0.25 to 0.5 keeps the part from 10 to 20.
            if (percentagePartialStart == -1)
                percentagePartialStart = 0;
            if (percentagePartialEnd == -1)
                percentagePartialEnd = 1;
            fullCurve.NormalizedLengthParameter(percentagePartialStart, out startParam);
            fullCurve.NormalizedLengthParameter(percentagePartialEnd, out endParam);
            return GeometryUtility.GetPartializedCurve(fullCurve, startParam, endParam);
        }

        public override bool SetPartialization(double startParam, double endParam)
        {
            return base.SetPartialization(startParam, endParam);
        }

        #endregion

        public void Dispose()
        {
            LostObjectConnection(GetDoc());
        }
        /// <summary>
        /// Duplicates this node, be sure to remake connections because the new node is not connected to anyone!!
        /// </summary>
        public DependantNode DuplicateNode()
        {
            return CloneNode();
        }
        public override GeometryUnion CreateGeometryForSemantic(GeometrySemantic semantic, string size)
        {
            if (semantic == GeometrySemantic.Generic)
            {
                var curve = GetCachedCurve(size);
                if (curve == null)
                    return GeometryUnion.Invalid;
                return new GeometryUnion(curve);
            }
            else
                return GeometryUnion.Invalid;
        }
        public virtual NodePropertyCollection GetNodeProperties()
        {
            return null;
        }
        public int CleanCircularDependancies()
        {
            List<int> indexToRemove = new List<int>();
            List<PatternNode> ancestors = GatherAncestors();
            for (int i = 0; i < ancestors.Count; i++)
            {
                Guid ancestorId = ancestors[i].RhinoId;
                // Only the first matching dependant entry is recorded for each ancestor; later
                // copies of the same id stay in the list.
                for (int j = 0; j < Dependant.Count; j++)
                {
                    Guid dependantId = Dependant[j];
                    if (ancestorId == dependantId)
                    {
                        indexToRemove.Add(j);
                        break;
                    }
                }
            }
            // Indices are removed from highest to lowest so that earlier removals do not move the
            // positions still waiting to be removed.
            indexToRemove.Sort();
            for (int i = indexToRemove.Count - 1; i >= 0; i--)
            {
                Dependant.RemoveAt(indexToRemove[i]);
            }
            return indexToRemove.Count;
        }

        public abstract class NodePropertyCollection
        {
            private List<Snapshot> m_snapshots = new List<Snapshot>();

            [Browsable(false)]
            public bool CanFlip { get; protected set; }

            [Browsable(false)]
            public List<DependantNode> Nodes { get; } = new List<DependantNode>();

            public System.Drawing.Color Color
            {
                // The color shown for the group is the first node's color; an empty Nodes list
                // makes this getter throw.
                get { return Nodes[0].GetNodeColor(); }
                set
                {
                    foreach (DependantNode node in Nodes)
                        node.SetOverrideColor(value);
                }
            }

            protected NodePropertyCollection()
            {
            }

            protected void StoreSnapshots()
            {
                // Snapshots must be taken before properties change, because EvaluateAll restores
                // them on failure.
                m_snapshots = new List<Snapshot>();
                foreach (DependantNode node in Nodes)
                    m_snapshots.Add(Snapshot.Create(node));
            }

            public void TranslateProperty(string name, string translatedName, string translatedCategory)
            {
                PropertyDescriptor descriptor = TypeDescriptor.GetProperties(this)[name];
                DisplayNameAttribute displayName = descriptor.Attributes[typeof(DisplayNameAttribute)] as DisplayNameAttribute;
                // Display names and categories are set through private members of the attributes,
                // which are found by reflection. The category field is looked up under two names.
                displayName.GetType().GetProperty("DisplayNameValue", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(displayName, translatedName);
                CategoryAttribute category = descriptor.Attributes[typeof(CategoryAttribute)] as CategoryAttribute;
                FieldInfo categoryField = category.GetType().GetField("_categoryValue", BindingFlags.Instance | BindingFlags.NonPublic);
                if (categoryField == null)
                    categoryField = category.GetType().GetField("categoryValue", BindingFlags.Instance | BindingFlags.NonPublic);
                categoryField.SetValue(category, translatedCategory);
            }

            public List<Snapshot> EvaluateAll()
            {
                bool success = true;
                RhinoDoc doc = null;
                foreach (DependantNode node in Nodes)
                {
                    if (doc == null)
                        doc = node.GetDoc();
                    // An override color is written to the document object before evaluation, so
                    // the object is redrawn with it.
                    if (node.HasOverrideColor)
                    {
                        RhinoObject obj = doc.Objects.FindId(node.RhinoId);
                        if (obj != null)
                        {
                            obj.Attributes.ObjectColor = node.GetNodeColor();
                            obj.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
                            doc.Objects.ModifyAttributes(node.RhinoId, obj.Attributes, true);
                        }
                    }
                    if (!node.EvaluateNode())
                    {
                        success = false;
                        // The first failed evaluation stops the loop, every snapshot is restored,
                        // and null is returned. On success the snapshots are handed back to the
                        // caller.
                        break;
                    }
                }
                if (!success)
                {
                    foreach (Snapshot snapshot in m_snapshots)
                        snapshot.Restore();
                    return null;
                }
                return m_snapshots;
            }

            public virtual void Flip()
            {
            }
        }
    }
}
