using System;
using System.Collections.Generic;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace IxdeTo.Parts
{
    /// <summary>
    /// An AutoPart is a special type of part that automatically
    /// intercepts types of nodes that fit its interest.
    /// </summary>
    public class AutoPart : PartLike
    {
        /// <summary>
        /// Shared across the application, not per document; Clear removes entries from here by
        /// name.
        /// </summary>
        internal static List<AutoPart> AppAutoParts = new ();

        public const string AutoPartCategory = "__AutoPart__";
        /// <summary>
        /// Sentinel for DocId meaning the part is not tied to a document; every document-dependent
        /// member checks for it first.
        /// </summary>
        private const uint NoDocument = 2147483647u;
        private List<Type> m_typeToIntercept = new();
        private bool m_hasNotes;

        public AutoPart()
        {
            ActualName = "Auto part";
        }

        /// <summary> Returns all nodes of the types intercepted </summary>
        internal List<PatternNode> GetAllNodes(uint docId)
        {
            List<PatternNode> nodes = new();
            // m_hasNotes is recomputed here as a side effect, so it is true only while
            // AnnotationNode is intercepted.
            m_hasNotes = false;
            foreach (Type type in m_typeToIntercept)
            {
                nodes.AddRange(NodeRegistry.GetAllActiveSpecific(docId, type));
                if (type == typeof(AnnotationNode))
                    m_hasNotes = true;
            }
            return nodes;
        }

        /// <summary>
        /// Retrieves all the curves on the table, and all notes
        /// </summary>
        protected void RetrieveRhinoCurves(uint docId)
        {
            // Registers every curve object in the document, including locked ones, so they become
            // pattern nodes and can be collected as BaseCurveNode.
            RhinoDoc doc = RhinoDoc.FromRuntimeSerialNumber(docId);
            ObjectTable table = doc.Objects;
            ObjectEnumeratorSettings settings = new ()
            {
                ClassTypeFilter = typeof(CurveObject),
                LockedObjects = true
            };
            // Create a copy of the list to avoid it being modified by a different thread while iterating
            List<RhinoObject> objList = new(table.GetObjectList(settings));
            foreach (RhinoObject curveObj in objList)
            {
                PatternNode node = NodeRegistry.AcquireNode(doc, curveObj, false);
                // A curve that is hidden or locked in the document also has its node marked
                // invisible, which keeps the node state matching the document.
                if (curveObj.IsHidden || curveObj.IsLocked)
                    node.SetVisibility(false);
            }
        }

        #region Public interaction data

        protected override void RefreshNodes(string oldname)
        {
        }

        public void RemoveAllTypes()
        {
            m_typeToIntercept.Clear();
        }

        public void AddType(Type t)
        {
            m_typeToIntercept.Add(t);
        }

        public bool HasType(Type t)
        {
            return m_typeToIntercept.Contains(t);
        }

        public List<string> ListTypes()
        {
            List<string> names = new();
            foreach (Type t in m_typeToIntercept)
                names.Add(t.FullName);
            return names;
        }

        /// <summary>
        /// For loading pre-alpha testing files only
        /// </summary>
        public void LoadTypes(string[] typeList)
        {
            for (int i = 0; i < typeList.Length; i++)
            {
                Type t = Type.GetType(typeList[i]);
                if (t != null)
                    m_typeToIntercept.Add(t);
            }
        }
        #endregion

        #region Reading and Writing
        internal void Read(IInputArchive archive, int version)
        {
            // The archive holds a count followed by that many type names. Names that no longer
            // resolve are skipped, so fewer types than the count may be loaded.
            int ncount = archive.ReadInt();
            for (int i = 0; i < ncount; i++)
            {
                Type t = Type.GetType(archive.ReadString());
                if (t != null)
                    m_typeToIntercept.Add(t);
            }
        }

        #endregion

        #region Overrides

        public bool CaptureNode(PatternNode node)
        {
            Type t = node.GetType();
            // Only exact runtime types match; a subclass of an intercepted type is not captured.
            return m_typeToIntercept.IndexOf(t) >= 0;
        }

        /// <summary>
        /// Set state but do not attempt to activate or deactivate
        /// </summary>
        public override bool IsActive
        {
            // Always reports inactive, and assignment is ignored, so an auto part never counts as
            // an active part in the checks made by CanNodeBeHidden.
            get => false;
            set {}
        }

        /// <summary>
        /// Returns specialized category for checking for AutoPart
        /// </summary>
        public override string Category
        {
            get => AutoPartCategory;
            set {}
        }

        /// <summary>
        /// Reports visible if all intercepted nodes and notes are visible
        /// </summary>
        public override bool IsVisible 
        {
            get
            {
                uint docId = DocId;
                if (docId != NoDocument)
                {
                    // List of nodes intercepted
                    foreach (PatternNode node in GetAllNodes(docId))
                    {
                        if (!node.IsVisible)
                            return false;
                    }

                    // Notes are checked at document level: any hidden annotation in the whole
                    // document makes the part report as not visible.
                    if (m_hasNotes)
                    {
                        // Notes are just rhino objects
                        RhinoDoc doc = Utility.GetDocFromId(docId);
                        ObjectEnumeratorSettings settings = new ()
                        {
                            ObjectTypeFilter = ObjectType.Annotation,
                            HiddenObjects = true
                        };
                        IEnumerable<RhinoObject> notes = doc.Objects.GetObjectList(settings);
                        foreach (RhinoObject note in notes)
                        {
                            if (note.IsHidden)
                                return false;
                        }
                    }
                }

                // Everything is visible (or there is nothing)
                return true;
            }
            set
            {
                uint docId = DocId;
                // The manager is looked up before the NoDocument check, so the lookup also runs
                // for the sentinel id.
                PartManager manager = PartManager.AcquireFromDocId(docId);
                if (docId != NoDocument)
                {
                    // The document curves are pulled in first so that nodes for them exist before
                    // GetAllNodes collects BaseCurveNode instances.
                    if (m_typeToIntercept.Contains(typeof(BaseCurveNode)))
                        // Add rhino curves if user requests
                        RetrieveRhinoCurves(docId);
        
                    // List of nodes intercepted
                    foreach (PatternNode node in GetAllNodes(docId))
                    {
                        // Nodes that an active part or a shown generating line still needs are
                        // left unchanged; only the rest follow the requested visibility.
                        if (CanNodeBeHidden(node, manager))
                            node.SetVisibility(value);
                    }

                    // Handle notes
                    if (m_hasNotes)
                    {
                        // Notes are just rhino objects
                        RhinoDoc doc = Utility.GetDocFromId(docId);
                        ObjectEnumeratorSettings settings = new ()
                        {
                            ObjectTypeFilter = ObjectType.Annotation,
                            HiddenObjects = true
                        };
                        IEnumerable<RhinoObject> notes = doc.Objects.GetObjectList(settings);
                        foreach (RhinoObject note in notes)
                        {
                            if (value)
                                doc.Objects.Show(note.Id, false);
                            else
                                doc.Objects.Hide(note.Id, false);
                        }
                    }
                }
            }
        }

        /// <returns> List of all intercepted nodes </returns>
        public override List<PatternNode> Nodes 
        {
            get
            {
                uint docId = DocId;
                if (docId != NoDocument)
                {
                    return GetAllNodes(docId);
                }
                return new ();
            } 
        }

        /// <summary>
        /// Removes the part from the application's auto parts
        /// </summary>
        public override void Clear()
        {
            // Matching is by name, so the first auto part with the same ActualName is removed,
            // even if it is a different instance.
            int indexOfThis = AppAutoParts.FindIndex(x => x.ActualName == ActualName);
            if (indexOfThis >= 0)
                AppAutoParts.RemoveAt(indexOfThis);
        }

        /// <summary>
        /// Custom value to reflect its automatic property
        /// </summary>
        public override bool RequiresRedraw {
            get => true;
            set {}
        }

        /// <summary>
        /// Determines whether the given node can be hidden, depending on whether it's owned by a visible part
        /// </summary>
        protected internal override bool CanNodeBeHidden(PatternNode node, PartManager manager)
        {
            // Go through parts
            IEnumerable<string> activeParts = node.GetPartNames();
            foreach (string activeLookup in activeParts)
            {
                var lookup = manager.Get(activeLookup);
                if (lookup is PatternPart part && part.IsActive)
                {
                    // A node counts as needed only when an active pattern part both lists it by
                    // name and actually contains its object id.
                    if (part.ContainsNode(node.RhinoId))
                        return false;
                }
            }

            // Go through generating lines
            if (manager.ShowGeneratingLines)
            {
                foreach (PatternPart part in manager.GetActiveParts())
                {
                    HashSet<PatternNode> genLines = part.GetGeneratingLines(false);
                    if (genLines.Contains(node))
                        return false;
                }
            }
            return true;
        }
        #endregion
    }
}
