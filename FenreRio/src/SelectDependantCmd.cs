/*
 * Selects a picked node together with all nodes that depend on it, directly or indirectly. After
 * the pick, GetDependant walks the Dependant id lists depth-first. It adds each node it reaches to
 * a list, and adds that node's Rhino id to a set, along with every id of a multi-object node. The
 * set is also the visited marker, so a dependant reached along several paths is collected once.
 * Every id in the set is finally shown and selected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo;

namespace FenreRio
{
    public class SelectDependantCmd : ExceptionSafeCommand
    {
        static SelectDependantCmd _instance = null;

        public SelectDependantCmd()
        {
            _instance = this;
        }

        public static SelectDependantCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_SelectDependant"; }
        }

        protected override string CommandContextHelpUrl
        {
            get { return Path.Combine(Utility.DocPath, "Utility", "selectnodes.html#dependants"); }
        }

        /// <summary>
        /// Recursive depth-first walk. A child is recursed into before it is added, so in childList
        /// deeper dependants come before the node that reached them. Ids already in childSet are
        /// skipped, and ids with no registered node are ignored.
        /// </summary>
        protected void GetDependant(RhinoDoc doc, ref List<PatternNode> childList, ref HashSet<Guid> childSet, ref PatternNode node)
        {
            foreach (Guid id in node.Dependant)
            {
                if (!childSet.Contains(id))
                {
                    PatternNode child = NodeRegistry.Get(doc, id);
                    if (child != null)
                    {
                        if (child.Dependant.Count > 0)
                            GetDependant(doc, ref childList, ref childSet, ref child);
                        childSet.Add(child.RhinoId);
                        childList.Add(child);

                        MultiObjectNode multi = child as MultiObjectNode;
                        if (multi != null)
                        {
                            foreach (Guid multiGuid in multi.ObjectIdList)
                                childSet.Add(multiGuid);
                        }
                    }
                }
            }
        }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            PatternNode node = null;
            
            // node is still null here, so the pick block always runs.
            if (node == null)
            {
                using (CustomGetObject go = new CustomGetObject(doc, mode))
                {
                    go.SetCommandPrompt(I18n.Tr("Please select the object to see its dependants"));

                    if (go.Get() != GetResult.Object)
                        return Result.Cancel;

                    node = go.GetNode();
                }
            }

            if (node == null)
            {
                RhinoApp.WriteLine(I18n.Tr("The selected object isn't valid"));
                return Result.Failure;
            }

            // A node without dependants ends with Success and selects nothing.
            if (node.Dependant.Count == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("The selected object doesn't have dependants"));
                return Result.Success;
            }

            List<PatternNode> childList = new List<PatternNode>();
            HashSet<Guid> childSet = new HashSet<Guid>();

            // The picked node and all of its own ids are added first, so the selection includes
            // it.
            childList.Add(node);
            childSet.Add(node.RhinoId);

            MultiObjectNode multi = node as MultiObjectNode;
            if (multi != null)
            {
                foreach (Guid multiGuid in multi.ObjectIdList)
                    childSet.Add(multiGuid);
            }

            GetDependant(doc, ref childList, ref childSet, ref node);

            // Each object is shown before it is selected, so hidden dependants become visible and
            // end up in the selection.
            foreach (Guid rhId in childSet)
            {
                doc.Objects.Show(rhId, false);
                doc.Objects.Select(rhId);
            }

            return Result.Success;
        }
    }
}
