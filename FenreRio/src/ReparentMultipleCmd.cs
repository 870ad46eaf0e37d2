/*
 * Runs a command that swaps one ancestor shared by several dependant nodes for another node. The
 * user first picks the dependants, and their ancestor sets are intersected. Every node outside
 * those shared ancestors is then locked, and the user picks the ancestor to replace, which a
 * preview conduit draws in red. The user then picks the new parent. Each dependant's
 * ReplaceAncestorNode call is wrapped in undo and redo snapshots, and both parents are
 * re-evaluated before their own redo snapshots are taken.
 */
using System;
using System.Collections.Generic;

using Rhino.Commands;
using Rhino.Geometry;
using Rhino;
using Rhino.UI.Gumball;
using Rhino.Input;
using System.Drawing;

using IxdeTo;
using Rhino.DocObjects;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("65FEC94E-E98A-4E01-952E-B34DD0424811")]
    public class ReparentMultipleCmd : NodeEditCommand
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently built command, or null
        /// before any is built.
        /// </summary>
        static ReparentMultipleCmd _instance = null;
        public ReparentMultipleCmd()
        {
            _instance = this;
        }

        public static ReparentMultipleCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_ReparentMultiple"; }
        }

        protected override string CommandContextHelpUrl
        {
            get { return Utility.DocPath + "\\Utility\\transferdepends#reparent_multiple.html"; }
        }

        protected internal override Rhino.Commands.Result Exec(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            List<DependantNode> dependants = new List<DependantNode>();
            using (CustomGetObject go = new CustomGetObject(doc, mode))
            {
                // AcceptNothing lets Enter end the pick, and GetMultiple(1, 0) asks for at least
                // one object with no upper limit.
                go.AcceptNothing(true);
                go.SetCommandPrompt(
                    I18n.Tr("Select the dependant nodes you want to reparent.")
                    + " " + I18n.Tr("Press Enter or right-click to confirm"));
                // The locker is disposed at the end of this using block, so the lock only lasts
                // for the pick.
                using (NodeLocker.AllExcept<DependantNode>(doc))
                {
                    GetResult res = go.GetMultiple(1, 0);

                    // A result other than Cancel or Object, such as Nothing from Enter, leaves the
                    // list empty and ends in the Failure return below.
                    if (res == GetResult.Cancel)
                        return Result.Cancel;
                    else if (res == GetResult.Object)
                    {
                        var nodes = go.GetNodes();
                        foreach (var node in nodes)
                        {
                            // Picked nodes that are not DependantNode are dropped without a
                            // message.
                            DependantNode depNode = node as DependantNode;
                            if (depNode != null)
                                dependants.Add(depNode);
                        }
                    }
                }
            }

            if (dependants.Count == 0)
                return Result.Failure;

            // Starts from the first dependant's ancestors and intersects them with each other
            // dependant's ancestors. For example, {A,B,C} and {B,C,D} leave {B,C}. Only ancestors
            // that every picked dependant shares remain.
            HashSet<PatternNode> parents = new HashSet<PatternNode>(dependants[0].GatherAncestors());
            for (int i = 1; i < dependants.Count; i++)
            {
                HashSet<PatternNode> depParents = new HashSet<PatternNode>(dependants[i].GatherAncestors());
                parents.IntersectWith(depParents);
            }

            if (parents.Count == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("Selected curves has no ancestor in common"));
                return Result.Cancel;
            }

            // A multi-object ancestor adds every Rhino id it owns, so any of its pieces can be
            // picked; any other ancestor adds its single RhinoId.
            List<Guid> guids = new List<Guid>(parents.Count);
            foreach (PatternNode p in parents)
            {
                MultiObjectNode multi = p as MultiObjectNode;
                if (multi != null)
                    guids.AddRange(multi.ObjectIdList);
                else
                    guids.Add(p.RhinoId);
            }

            PatternNode oldParent = null, newParent = null;

            using (PreviewConduit conduit = new PreviewConduit(doc))
            {
                using (NodeLocker.AllExceptList(doc, new List<Guid>(guids)))
                {
                    using (CustomGetObject go = new CustomGetObject(doc, mode))
                    {
                        go.AcceptNothing(false);
                        go.DisablePreSelect();
                        go.SetCommandPrompt(I18n.Tr("Select parent to substitute"));
                        // Enter is refused here, so only an object pick continues.
                        if (go.Get() != GetResult.Object)
                            return Result.Cancel;

                        oldParent = go.GetNode();
                        // The red highlight stays visible while the conduit is in scope, which
                        // includes the second pick.
                        conduit.ColoredCurves.Add(oldParent.GetCachedCurve(), Color.Red);
                        doc.Views.Redraw();
                    }
                }

                // This pick runs after the locker is disposed. Only Cancel aborts; any other
                // outcome leaves newParent to GetNode, and a null result is caught below.
                using (CustomGetObject go = new CustomGetObject(doc, mode))
                {
                    go.AcceptNothing(false);
                    go.DisablePreSelect();
                    go.SetCommandPrompt(I18n.Tr("Select new parent"));
                    if (go.Get() == GetResult.Cancel)
                        return Result.Cancel;

                    newParent = go.GetNode();
                }
            }

            if (oldParent == null || newParent == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Invalid parent nodes"));
                return Result.Failure;
            }

            // The parents are snapshotted before any change, so undo restores their state from
            // before the replacement.
            FillUndoSnapshot(oldParent);
            FillUndoSnapshot(newParent);

            bool ok = true;

            foreach (DependantNode dep in dependants)
            {
                FillUndoSnapshot(dep);
                // ok only accumulates results: a dependant that fails does not stop the others,
                // and the command still returns Success after printing a warning.
                ok &= dep.ReplaceAncestorNode(oldParent, newParent);
                FillRedoSnapshot(dep);
            }
                
            // The parents are re-evaluated after every replacement, and their redo snapshots are
            // taken afterwards so they hold the evaluated state.
            oldParent.EvaluateNode();
            newParent.EvaluateNode();

            FillRedoSnapshot(newParent);
            FillRedoSnapshot(oldParent);

            if (!ok)
            {
                RhinoApp.WriteLine(I18n.Tr("Some nodes' parent could not be substituted"));
            }
            return Result.Success;
        }
    }
}
