using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

using IxdeTo.Parts;

namespace IxdeTo
{
    /// <summary>
    /// Holds the id of the object this node depends on and keeps the node registered as a dependent
    /// of it.
    /// </summary>
    public class AncestorRef
    {
        Guid m_id;

        public AncestorRef(Guid id, PatternNode outerThis = null) 
        {
            m_id = id;
            // A null owner only stores the id, so nothing is registered in the dependency graph.
            if (outerThis == null)
                return;
            if (m_id == outerThis.RhinoId)
                throw new Exception("Cannot add an ancestor with the same ID as the object itself!");
            var doc = outerThis.GetDoc();
            if (doc == null)
                Logger.Warning("Creating an AncestorRef over a non existent document");
            // An object missing from the document is not created as a node; only an existing
            // registry node gets the dependent.
            var rhinoObj = doc != null ? Utility.FindObject(doc, id) : null;
            if (rhinoObj != null && doc != null)
            {
                PatternNode node = NodeRegistry.AcquireNode(doc, rhinoObj, false);
                node.AddDependent(outerThis);
            }
            else
            {
                // Or there are cases in which we are passing ids explcitly and we need it to be in the graph (isDeactivate is transient flag!)
               NodeRegistry.Get(outerThis.DocId, m_id)?.AddDependent(outerThis);
            }
        }

        public Guid Get() { return m_id; }
        public void Set (Guid id, PatternNode outerThis)
        {
            // Setting the same id again returns early, so the dependent is never removed and
            // re-added.
            if (m_id == id)
                return;
            if (id != Guid.Empty && id == outerThis.RhinoId)
                throw new Exception("Cannot add an ancestor with the same ID as the object itself!");
            var doc = Utility.GetDocFromId(outerThis.DocId);
            // The old ancestor drops this dependent before the id changes, so a node never stays
            // linked to two ancestors through one reference.
            if (m_id != Guid.Empty)
            {
                PatternNode node = NodeRegistry.Get(outerThis.DocId, m_id);
                if (node != null)
                    node.RemoveDependent(outerThis);
            }
            // Empty id clears the link, leaving the node with no ancestor.
            if (id == Guid.Empty)
            {
                m_id = id;
                return;
            }

            m_id = id;
            var rhinoObj = Utility.FindObject(doc, id);
            if (rhinoObj != null)
            {
                PatternNode node = NodeRegistry.AcquireNode(doc, rhinoObj, false);
                node.AddDependent(outerThis);
            }
            else
            {
                // Or there are cases in which we are passing ids explcitly and we need it to be in the graph (isDeactivate is transient flag!)
                NodeRegistry.Get(outerThis.DocId, m_id)?.AddDependent(outerThis);
            }

        }
        public bool Isvalid 
        {
            get 
            {
                return m_id != Guid.Empty;
            }
        }
 
    }
}
