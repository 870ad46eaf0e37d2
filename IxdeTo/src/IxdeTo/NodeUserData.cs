/*
 * Stores a pattern node in a Rhino object's user data, so the node travels with the object through
 * saving, loading and duplication. The concrete subclass is supplied through SetCreationMethod,
 * and the static helpers search attribute data for ActualType. Write records the node's type name,
 * the current archive version and the node's own fields. Read resolves that name by reflection,
 * builds an empty node, fills it, and registers it in NodeRegistry and the target document's part
 * manager. NeedsDeletion, Cleanup and Purge detect or remove data whose node is missing or belongs
 * to another object id.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.FileIO;
using Rhino.DocObjects;
using Rhino.Runtime;
using Rhino.DocObjects.Custom;

namespace IxdeTo
{
    public abstract class NodeUserData : Rhino.DocObjects.Custom.UserData
    {
        /// <summary>
        /// SetCreationMethod must run before Create, NeedsDeletion or Cleanup is used; Create
        /// invokes the delegate directly, so an unset delegate throws NullReferenceException.
        /// </summary>
        private static CreateNodeDataDelegate s_creationFunc = null;
        internal static Type ActualType { get; private set; }
        public static void SetCreationMethod (CreateNodeDataDelegate func, Type type)
        {
            s_creationFunc = func;
            ActualType = type;
        }
        internal static NodeUserData Create (PatternNode node)
        {
            return s_creationFunc (node);
        }

        /// <summary>
        /// When true, Read puts nodes in the document id mapped by Utility.ImportDocId instead of
        /// the current one.
        /// </summary>
        public static bool ImportDocument { get; set; } = false;


        /// <summary>
        /// Data is stale when its node's RhinoId differs from the object's Id, which happens once
        /// OnDuplicate has copied the node reference onto another object. Objects with multi-object
        /// data are judged by BelongsToMultiNode instead, and objects with neither kind of data
        /// return false.
        /// </summary>
        public static bool NeedsDeletion (RhinoObject obj)
        {
            if (obj.Attributes.UserData.Count > 0)
            {
                var ourData = obj.Attributes.UserData.Find (ActualType) as NodeUserData;
                if (ourData != null && ourData.m_node != null)
                    return ourData.m_node.RhinoId != obj.Id;

                var mudata = obj.Attributes.UserData.Find (MultiObjectUserData.ActualType) as MultiObjectUserData;
                if (mudata != null)
                    return !mudata.BelongsToMultiNode(obj.Document, obj);
            }

            return false;
        }

        #region Protected Constructors and Members

        private PatternNode m_node = null;


        protected NodeUserData() {}
        protected NodeUserData(PatternNode node)
        {
            m_node = node;
        }

        /// <summary>
        /// A different node instance with the same RhinoId as the held one is ignored, so the first
        /// node bound to an id is kept; any other node replaces it. node must not be null once a
        /// node is held.
        /// </summary>
        public void SetNode (PatternNode node)
        {
            if (m_node != null && node.RhinoId == m_node.RhinoId && node != m_node)
                return;

            m_node = node;
        }

        public override string Description
        {
            get
            {
                string description = "unknown";
                if (m_node != null)
                    description = "[" + m_node.GetHashCode ().ToString () + "] => " + m_node.RhinoId.ToString ();

                return "Pattern item: "+description;
            }
        }

        /// <summary>
        /// Only valid nodes are saved; for any other node, Rhino skips this data when writing.
        /// </summary>
        public override bool ShouldWrite
        {
            get { return m_node != null && m_node.IsValid; }
        }

        /// <summary>
        /// Overrides the ToString() method.
        /// </summary>
        /// <returns> String representation of the object</returns>
        public override string ToString()
        {
            return "";
        }
        
        #endregion

        #region Protected Virtuals
        protected override void OnDuplicate(Rhino.DocObjects.Custom.UserData source)
        {
            // The copy shares the source's node instance, which NeedsDeletion and Cleanup later
            // detect through the id mismatch.
            NodeUserData src = source as NodeUserData;
            if (src != null)
            {
                m_node = src.m_node;
            }
        }
        /// <summary>
        /// Caches each type name with its resolved type, including null for names that could not be
        /// resolved, so each name is searched at most once.
        /// </summary>
        static Dictionary<string, Type> s_nodeTypes = new Dictionary<string, Type>();
        Type ExtractType (string fullname)
        {
            Type t;
            if (s_nodeTypes.TryGetValue (fullname, out t))
                return t;

            // Type.GetType with a plain full name only searches the calling assembly and the core
            // library, so on a miss every loaded assembly is scanned for a concrete PatternNode
            // subtype.
            t = Type.GetType (fullname);
            if (!IsNodeType (t))
            {
                t = null;
                var loadedAssemblies = System.AppDomain.CurrentDomain.GetAssemblies();
                foreach (var assembly in loadedAssemblies)
                {
                    var candidate = assembly.GetType (fullname);
                    if (IsNodeType (candidate))
                    {
                        t = candidate;
                        break;
                    }
                }
            }

            s_nodeTypes.Add (fullname, t);
            return t;
        }

        private static bool IsNodeType (Type t)
        {
            return t != null && !t.IsAbstract && typeof(PatternNode).IsAssignableFrom (t);
        }

        protected override bool Read(Rhino.FileIO.BinaryArchiveReader archive)
        {
            try 
            {
                // The layout mirrors Write: type name, then version, then the node's fields. An
                // unknown type leaves m_node null and still returns true.
                string typeStr = archive.ReadString ();
                uint version = archive.ReadUInt ();

                Type t = ExtractType (typeStr);
                if (t != null)
                    m_node = (PatternNode)Activator.CreateInstance (t);

                uint docId = NodeRegistry.CurrentDocId;
                if (ImportDocument == true)
                    docId = Utility.ImportDocId (docId);

                if (m_node != null)
                {
                    m_node.DocId = docId;
                    m_node.Read (Snapshot.CreateSerialization (archive), version);
                    // A node is kept only if no node with its RhinoId is already registered in
                    // that document and it has no circular dependency; otherwise it is dropped.
                    // Part names that no longer resolve to a part are removed from the node.
                    if (NodeRegistry.Get (docId, m_node.RhinoId) == null && !m_node.HasCircularDependancy())
                    {
                        NodeRegistry.RegisterNode (m_node, true);
                        var pm = Parts.PartManager.AcquireFromDocId (docId);
                        foreach (var p in m_node.GetPartNames())
                        {
                            var part = pm.Acquire (p);
                            if (part != null)
                                part.AddNode (m_node);
                            else
                                m_node.RemovePartName (p);
                        }
                    }
                    else
                        m_node = null;
                }

                return true;
            }
            catch(Exception e)
            {
                Logger.Error ("Exception when reading node: " + e.Message);
            }

            return false;
        }

        protected override bool Write(Rhino.FileIO.BinaryArchiveWriter archive)
        {
            // Do not try to rename here even if the Rhino object changed its name or one of its parents
            // Read() gets called before it's officially added to the doc, and so tries to add it to the
            // name registry again, here only 'Add' does not work. Another method called 'Replace' would work but would
            // mean it would have to be called in other contexts.
            try
            {
                // With no node, nothing is written and true is still returned.
                if (m_node != null)
                {
                    Type t = m_node.GetType();
                    archive.WriteString(t.FullName);
                    archive.WriteUInt (Persistency.CurrentVersion);
                    m_node.Write (Snapshot.CreateSerialization (archive), Persistency.CurrentVersion);
                }
                
                return true;
            }
            catch(Exception e)
            {
                Logger.Error ("Exception when writing node: " + e.Message);
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Removes the data only when it has no node or its node belongs to another object id, then
        /// commits the change; Purge removes the data regardless of its node.
        /// </summary>
        internal static void Cleanup (RhinoObject obj)
        {
            var p = obj.Attributes.UserData.Find (ActualType) as NodeUserData;
            if (p != null)
            {
                bool needsCleanup = p.m_node == null || p.m_node.RhinoId != obj.Id;
                if (needsCleanup)
                {
                    obj.Attributes.UserData.Remove (p);
                    obj.CommitChanges ();
                }
            }
        }

        internal static void Purge (RhinoObject obj)
        {
            var p = obj.Attributes.UserData.Find (ActualType) as NodeUserData;
            if (p != null)
            {
                obj.Attributes.UserData.Remove (p);
                obj.CommitChanges ();
            }
        }
    }
}
