/*
 * Provides one VirtualPart per document id, cached in a static map by Acquire. Its nodes are every
 * valid, visible, active pattern node of that document except grade point nodes, recomputed on
 * each read of Nodes. SetNodesNotInParts saves those nodes minus the ones owned by the given
 * parts. GetNodesNotInParts and GetAllcurves with filtered set to true read that saved list until
 * it is set again or Clear empties it.
 */
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using System.Collections.Generic;

namespace IxdeTo.Parts
{
    public class VirtualPart : PartLike
    {
        /// <summary>
        /// Entries are added by Acquire and never removed within this class.
        /// </summary>
        static Dictionary<uint, VirtualPart> s_instances = new();
        private uint m_docid;
        List<PatternNode> m_filteredNodes = new List<PatternNode>();

        private VirtualPart(uint docid)
        {
            m_docid = docid;
            ActualName = "";
        }

        public static VirtualPart Acquire(RhinoDoc doc)
        {
            var docid = Utility.GetIdFromDoc(doc);
            VirtualPart v;
            if(!s_instances.TryGetValue(docid, out v))
            {
                v = new VirtualPart(docid);
                s_instances[docid] = v;
            }

            return v;
        }

        /// <summary>
        /// Every read builds a new list and also calls SetContainer with the document's
        /// PartManager.
        /// </summary>
        public override List<PatternNode> Nodes
        {
            get 
            {
                List<PatternNode> nlist = new List<PatternNode>();
                var doc = Utility.GetDocFromId(m_docid);
                var pm = PartManager.AcquireFromDoc(doc);
                SetContainer(pm);
                var nds = NodeRegistry.GetAllActive<PatternNode>(doc);
                foreach (var n in nds)
                {
                    if (n.IsValid && n.IsVisible && !(n is GradePointNode))
                    {
                        nlist.Add(n);
                    }
                }
                return nlist; 
            }
        }

        public void SetNodesNotInParts(List<PatternPart> parts)
        {
            // List.Remove drops only the first equal entry and ignores nodes that are not present.
            m_filteredNodes = new(Nodes);
            foreach (var part in parts)
            {
                foreach (var n in part.Nodes)
                {
                    m_filteredNodes.Remove(n);
                }
            }
        }

        /// <summary>
        /// Returns the internal list itself, which is empty until SetNodesNotInParts runs.
        /// </summary>
        public List<PatternNode> GetNodesNotInParts()
        {
            return m_filteredNodes;
        }

        public override bool RequiresRedraw { get; set; }
        /// <summary>
        /// The setter discards assigned values, so the part always reports itself as visible.
        /// </summary>
        public override bool IsVisible { get { return true; } set {; } }
        public override bool IsActive { get; set; }

        public override string Category { get { return "__AutoPart__"; } set {; } }

        public override void Clear()
        {
            m_filteredNodes.Clear();
        }

        protected override void RefreshNodes(string oldname)
        {

        }

        protected internal override bool CanNodeBeHidden(PatternNode node, PartManager manager)
        {
            return true;
        }

        /// <summary>
        /// A MultiObjectNode contributes all of its cached curves for the size; any other node
        /// contributes one. With filtered set to false the node list is recomputed live, and with
        /// true the saved list is used.
        /// </summary>
        public List<Curve> GetAllcurves(string size = "", bool filtered = false)
        {
            List<Curve> curves = new List<Curve>();
            var nlist = filtered ? m_filteredNodes : Nodes;
            foreach (var n in nlist)
            {
                if(n is MultiObjectNode mn)
                {
                    var cs = mn.GetMultiCachedCurve(size);
                    foreach (var c in cs)
                    {
                        curves.Add(c);
                    }
                }
                else
                {
                    var c = n.GetCachedCurve(size);
                    curves.Add(c);
                }
            }

            return curves;
        }
    }
}
