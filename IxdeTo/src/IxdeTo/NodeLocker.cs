/*
 * Temporarily locks a set of Rhino document objects and later restores each one's previous object
 * mode, through Unlock or Dispose, so a using block can scope it. Static factories build the id
 * list: every object except those of given node types, semantics or ids, or only the listed
 * objects. Several factories also count the member objects of multi-object nodes as part of their
 * node. The constructor locks immediately.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using System.Linq;

namespace IxdeTo
{
    public class NodeLocker : IDisposable
    {
        List<Guid> m_lockedObjects;
        RhinoDoc m_doc;
        /// <summary>
        /// Each object's mode from before locking, keyed by id; Unlock reads it back.
        /// </summary>
        Dictionary<Guid, ObjectMode> m_previousObjMode = new Dictionary<Guid, ObjectMode>();

        /// <summary>
        /// Stores the caller's list itself, not a copy, and locks at once.
        /// </summary>
        NodeLocker(RhinoDoc doc, List<Guid>  guids)
        {
            m_doc = doc;
            m_lockedObjects = guids;
            Lock();
        }

        void Lock()
        {
            foreach(var id in m_lockedObjects)
            {
                var obj = Utility.FindObject(m_doc, id);
                if (obj == null)
                {
                    Logger.Warning("Trying to lock null object");
                    continue;
                }
                // A repeated id keeps its first recorded mode, so restoring returns it to its
                // pre-lock mode rather than to Locked.
                if (m_previousObjMode.ContainsKey(id))
                {
                    Logger.Warning("Locking object multiple times");
                }
                else
                {
                    m_previousObjMode.Add(id, obj.Attributes.Mode);
                }
                // Runs after the mode is recorded, so the stored mode is the one from before
                // locking.
                m_doc.Objects.Lock(id, true);
            }
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Restores by writing the saved mode into the attributes and committing. Objects that have
        /// since left the document are skipped.
        /// </summary>
        public void Unlock()
        {
            foreach(var id in m_lockedObjects)
            {
                var obj = Utility.FindObject(m_doc, id);
                if(obj != null)
                {
                    obj.Attributes.Mode = m_previousObjMode[id];
                    obj.CommitChanges();
                }
            }
            m_doc.Views.Redraw();
        }

        public void Dispose()
        {
            Unlock();
        }

        /// <summary>
        /// Locks every document object that is not an active T node. When T and MultiObjectNode are
        /// related by inheritance in either direction, the member objects of multi-object nodes
        /// also stay unlocked.
        /// </summary>
        public static NodeLocker AllExcept<T>(RhinoDoc doc) where T: PatternNode
        {
            var objs = NodeRegistry.GetAllActive<T>(Utility.GetIdFromDoc(doc));
            var thisTypeIDs = new List<Guid>(objs.Select(x => x.RhinoId));
            var multiType = typeof(MultiObjectNode);
            var thisType = typeof(T);
            if (multiType.IsAssignableFrom(thisType) || thisType.IsAssignableFrom(multiType))
            {
                foreach (var obj in objs)
                {
                    var multiNode = obj as MultiObjectNode;
                    if(multiNode != null)
                    {
                        thisTypeIDs.AddRange(multiNode.ObjectIdList);
                    }
                }
            }
            var ids = doc.Objects.Select(x => x.Id).Where(x => !thisTypeIDs.Contains(x)).ToList();
            return new NodeLocker(doc, ids);
        }

        /// <summary>
        /// Same as AllExcept for several types; each type's node ids and, where it relates to
        /// MultiObjectNode, member ids stay unlocked.
        /// </summary>
        public static NodeLocker AllExceptThese(RhinoDoc doc, List<Type> types)
        {
            List<Guid> thisTypeIDs = new List<Guid>();
            foreach(var t in types)
            {
                var objs = NodeRegistry.GetAllActive(Utility.GetIdFromDoc(doc), t);
                var multiType = typeof(MultiObjectNode);
                if (multiType.IsAssignableFrom(t) || t.IsAssignableFrom(multiType))
                {
                    foreach (var obj in objs)
                    {
                        var multiNode = obj as MultiObjectNode;
                        if (multiNode != null)
                        {
                            thisTypeIDs.AddRange(multiNode.ObjectIdList);
                        }
                    }
                }
                thisTypeIDs.AddRange(objs.Select(x => x.RhinoId));
            }
            var ids = doc.Objects.Select(x => x.Id).Where(x => !thisTypeIDs.Contains(x)).ToList();
            return new NodeLocker(doc, ids);
        }

        /// <summary>
        /// Locks only objects whose node does not support the semantic; objects with no node stay
        /// unlocked. For a multi-object node its member ids are locked, not its own RhinoId.
        /// </summary>
        public static NodeLocker AllExceptSemantic(RhinoDoc doc, NodeSemantic semantic)
        {
            HashSet<Guid> thisTypeIDs = new HashSet<Guid>();
            foreach(var obj in doc.Objects)
            {
                var node = NodeRegistry.Get(doc, obj.Id);
                if (node == null)
                {
                    // Objects without a registered node may still carry a multi-object node in
                    // their user data.
                    node = MultiObjectUserData.GetMultiObjectNode(obj);
                    if (node == null)
                        continue;
                }
                if(!node.SupportSemantic(semantic))
                {
                    var multiNode = node as MultiObjectNode;
                    if(multiNode != null)
                    {
                        thisTypeIDs.UnionWith(multiNode.ObjectIdList);
                    }
                    else
                    {
                        thisTypeIDs.Add(node.RhinoId);
                    }
                }
            }
            return new NodeLocker(doc, new List<Guid>(thisTypeIDs));
        }

        /// <summary>
        /// Locks only the nodes' own RhinoIds; multi-object members are not added here.
        /// </summary>
        public static NodeLocker ThisType(RhinoDoc doc, Type typ)
        {
            var objs = NodeRegistry.GetAllActive(Utility.GetIdFromDoc(doc), typ);
            return new NodeLocker(doc, new List<Guid>(objs.Select(x => x.RhinoId)));
        }

        /// <summary>
        /// Locks dependant nodes and objects carrying a multi-object node; every other object stays
        /// editable.
        /// </summary>
        public static NodeLocker LockNodesExceptBaseCurves(RhinoDoc doc)
        {
            List<Guid> guids = new List<Guid>();
            foreach (var obj in doc.Objects)
            {
                if (NodeRegistry.Get<DependantNode>(doc, obj.Id) != null)
                {
                    guids.Add(obj.Id);
                }
                else if (MultiObjectUserData.GetMultiObjectNode(obj) != null)
                {
                    guids.Add(obj.Id);
                }
            }
            return new NodeLocker(doc, guids);
        }
        
        /// <summary>
        /// Locks each node with the semantic plus, for multi-object nodes, all its member objects.
        /// </summary>
        public static NodeLocker TheseSemantics(RhinoDoc doc, NodeSemantic lockedSemantics)
        {
            List<Guid> guids = new List<Guid>();
            var nodes = NodeRegistry.GetAllBySemantic(doc, lockedSemantics);
            foreach (var node in nodes)
            {
                guids.Add(node.RhinoId);
                var multiNode = node as MultiObjectNode;
                if(multiNode != null)
                {
                    guids.AddRange(multiNode.ObjectIdList);
                }
            }
            return new NodeLocker(doc, guids);
        }

        public static NodeLocker LockChains(RhinoDoc doc)
        {
            return ThisType(doc, typeof(ChainCurveNode));
        }

        /// <summary>
        /// Locks exactly the given ids; later changes the caller makes to the list also change what
        /// Unlock restores.
        /// </summary>
        public static NodeLocker List(RhinoDoc doc, List<Guid> guids)
        {
            return new NodeLocker(doc, guids);
        }

        /// <summary>
        /// Locks every object whose id is not in guids.
        /// </summary>
        public static NodeLocker AllExceptList(RhinoDoc doc, List<Guid> guids)
        {
            List<Guid> lockedGuids = new List<Guid>();
            foreach (var obj in doc.Objects)
            {
                if(!guids.Contains(obj.Id))
                {
                    lockedGuids.Add(obj.Id);
                }
            }
            return new NodeLocker(doc, lockedGuids);
        }

    }
}
