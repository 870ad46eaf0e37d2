/*
 * Assigns per-size grading increments to several pattern nodes of one exact type in a single
 * command, with one undo step for the whole change. Exec first collects the nodes. It uses the
 * current selection through GetPreselectedNodes. If that yields nothing, it asks for one node and
 * then for more of that same type. It snapshots every node, then applies the increments through a
 * type-specific dialog when interactive or through RunAsMacro when scripted. Afterwards it
 * re-evaluates pinned curves, clears graded caches and snapshots the nodes again. The before/after
 * snapshot lists become the undo tag that UndoRedo later restores from.
 */
using IxdeTo;
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo.Grade;
using FenreRio.UX;
using Rhino.UI;
using System.IO;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("9f1272b1-1a34-42fc-b93b-8572709ebf6e")]
    public class MultiIncrementAssignCmd : GenericGradeCommand
    {
        static MultiIncrementAssignCmd _instance;
        public MultiIncrementAssignCmd()
        {
            _instance = this;
        }


        public static MultiIncrementAssignCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_MultiIncrementAssign"; }
        }

        protected override string CommandContextHelpUrl
        {
            get
            {
                return Path.Combine(IxdeTo.Utility.DocPath, "Grade", "multiincrementassign.html");
            }
        }

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            var proc = GradeProcessor.FromDoc(doc);
            // The six node types that have an increment dialog and a macro branch; both pick steps
            // are run inside a NodeLocker scope built from a type list.
            var excludedTypes = new List<Type>
            {
                typeof(StabNode),
                typeof(DecorationNode),
                typeof(StabIntersectionNode),
                typeof(MarginNode),
                typeof(SmoothCornerNode),
                typeof(NotchNode)
            };

            Type preselectedType;
            var selectedNodes = GetPreselectedNodes(doc, out preselectedType);

            // An empty preselection falls back to picking; a non-empty one skips picking entirely
            // and keeps the type found there.
            if (selectedNodes.Count == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("The entities preselected are not of the same type"));

                using (var go = new CustomGetObject(doc, mode))
                {
                    using (NodeLocker.AllExceptThese(doc, excludedTypes))
                    {
                        go.SetCommandPrompt(I18n.Tr("Please select only dependant of the same type"));
                        go.DisablePreSelect();
                        // Cancelling here returns before any snapshot is taken, so no undo entry
                        // is created.
                        if (go.Get() != GetResult.Object)
                            return Result.Cancel;

                        var node = go.GetNode();

                        // A pick that maps to no node leaves the list empty, which the check below
                        // turns into a cancel.
                        if (node != null)
                        {
                            preselectedType = node.GetType();
                            selectedNodes.Add(node);
                        }
                    }

                    if (selectedNodes.Count == 0)
                    {
                        RhinoApp.WriteLine(I18n.Tr("Selected object does not support increments"));
                        return Result.Cancel;
                    }

                    // The second pick uses a locker built from only the first node's type.
                    using (NodeLocker.AllExceptThese(doc, new List<Type> { preselectedType }))
                    {
                        go.SetCommandPrompt(I18n.Tr("Please select other entities"));
                        // These settings keep the first pick selected and let the user finish with
                        // Enter, so a single node is a valid result.
                        go.EnableClearObjectsOnEntry(false);
                        go.EnableUnselectObjectsOnExit(false);
                        go.DeselectAllBeforePostSelect = false;
                        go.EnablePreSelect(false, true);
                        go.GroupSelect = true;
                        go.AcceptNothing(true);

                        // In RhinoCommon a maximum of 0 means no upper limit, so any number of
                        // further objects may be picked.
                        var rc = go.GetMultiple(0, 0);

                        if (rc == GetResult.Object)
                        {
                            for (int i = 0; i < go.ObjectList.Count; i++)
                            {
                                var node = go.GetNodeAt(i);

                                // The comparison is on the exact runtime type, so a subclass of
                                // the chosen type is not added.
                                if (node != null && node.GetType() == preselectedType)
                                    selectedNodes.Add(node);
                            }
                        }
                        else if (rc != GetResult.Nothing)
                            return Result.Cancel;
                    }
                }
            }

            // Captured before the dialog or macro changes anything; paired with the redo list
            // built after the change.
            var undoNodes = new List<Snapshot>();
            foreach(var node in selectedNodes)
            {
                undoNodes.Add(Snapshot.Create(node)); 
            }

            if (mode == RunMode.Interactive)
            {
                UX.GradeNodeIncrementDialog dialog = null;

                // The dialog is chosen by exact type match; a type outside the six leaves dialog
                // null and ends the command with Result.Nothing.
                if (preselectedType == typeof(StabNode))
                    dialog = new UX.StabIncrementAssignDialog(selectedNodes);
                else if (preselectedType == typeof(DecorationNode))
                    dialog = new UX.DecoIncrementAssignDialog(selectedNodes);
                else if (preselectedType == typeof(StabIntersectionNode))
                    dialog = new UX.StabIsectIncrementAssignDialog(selectedNodes);
                else if (preselectedType == typeof(MarginNode))
                    dialog = new UX.MarginIncrementAssignDialog(selectedNodes);
                else if (preselectedType == typeof(SmoothCornerNode))
                    dialog = new UX.CornerIncrementAssignDialog(selectedNodes);
                else if (preselectedType == typeof(NotchNode))
                    dialog = new UX.NotchIncrementAssignDialog(selectedNodes);

                if (dialog == null)
                {
                    RhinoApp.WriteLine(I18n.Tr("Selected object cannot have increments for grading"));
                    return Result.Nothing;
                }

                // Closing the dialog without confirming returns before the redo snapshots and undo
                // registration.
                if (!EtoUtils.ShowSemiModalEto(dialog, doc, null))
                    return Result.Cancel;
            }
            else
            {
                var rc = RunAsMacro(proc, preselectedType, selectedNodes);
                if (rc != Result.Success)
                    return rc;
            }

            var glpc = GradedLinePinningConduit.Acquire(doc);
            
            // Pinned curves and graded caches are refreshed after the increments change, so cached
            // graded results from before the change are not reused.
            glpc.ReevaluatePinnedCurves();
            PatternUtility.ClearAllGradedCaches(doc);

            var redoNodes = new List<Snapshot>();
            foreach (var node in selectedNodes)
            {
                redoNodes.Add(Snapshot.Create(node));
            }

            // The tag shape here must match the cast in UndoRedo; item 1 holds the state before
            // the change and item 2 the state after it.
            var undo = Tuple.Create(undoNodes, redoNodes);
            RegisterUndo(doc, "Multi increment assign", undo);

            return Result.Success;
        }

        /// <summary>
        /// Reads a size name, checks it against the grading table, then reads up to three numbers
        /// and applies them to every selected node for that size. The first number is required. A
        /// second is read for StabNode, SmoothCornerNode and NotchNode, and a third only for
        /// NotchNode. A missing optional number leaves its increment at 0.
        /// </summary>
        private Result RunAsMacro(GradeProcessor proc, Type preselectedType, List<PatternNode> selectedNodes)
        {
            string sizeName;
            using (GetString gs = new GetString())
            {
                gs.SetCommandPrompt(I18n.Tr("Please type the size to set the increment:"));
                if (gs.Get() != GetResult.String)
                    return Result.Cancel;

                sizeName = gs.StringResult();
            }

            if (proc.Table.GetSizeItem(sizeName) == null)
            {
                RhinoApp.WriteLine(I18n.Tr("The size doesn't exist in the grading table"));
                return Result.Cancel;
            }
            
            double increment = 0;
            double increment2 = 0;
            double increment3 = 0;

            using (GetNumber gn = new GetNumber())
            {
                gn.SetCommandPrompt(I18n.Tr("Please type the increment for the selected size:"));
                if (gn.Get() != GetResult.Number)
                    return Result.Cancel;
                // Example for NotchNode: inputs "M", 2, 1.5, 0.5 give width 2, height 1.5 and
                // radius 0.5 for size M.
                increment = gn.Number();

                if (preselectedType == typeof(StabNode) || 
                    preselectedType == typeof(SmoothCornerNode) ||
                    preselectedType == typeof(NotchNode))
                {
                    if (gn.Get() == GetResult.Number)
                        increment2 = gn.Number();
                }

                if (preselectedType == typeof(NotchNode) && gn.Get() == GetResult.Number)
                    increment3 = gn.Number();
            }

            // The as-casts rely on every node having exactly preselectedType, which both gathering
            // paths ensure.
            if (preselectedType == typeof(StabNode))
            {
                foreach(var node in selectedNodes)
                {
                    var stab = node as StabNode;
                    // The object count is truncated to int, e.g. 2.7 becomes 2.
                    stab.SetObjCountIncrement((int)increment, sizeName);
                    stab.SetRadiusIncrement(increment2, sizeName);
                }
            }
            else if (preselectedType == typeof(DecorationNode))
            {
                foreach (var node in selectedNodes)
                {
                    var deco = node as DecorationNode;
                    deco.SetObjCountIncrement((int)increment, sizeName);
                }
            }
            else if (preselectedType == typeof(StabIntersectionNode))
            {
                foreach (var node in selectedNodes)
                {
                    var isect = node as StabIntersectionNode;
                    isect.SetRadiusIncrement(increment, sizeName);
                }
            }
            else if (preselectedType == typeof(MarginNode))
            {
                foreach (var node in selectedNodes)
                {
                    var margin = node as MarginNode;
                    margin.SetOffsetIncrement(increment, sizeName);
                }
            }
            else if (preselectedType == typeof(SmoothCornerNode))
            {
                foreach (var node in selectedNodes)
                {
                    var corner = node as SmoothCornerNode;
                    corner.SetIncrementA(increment, sizeName);
                    corner.SetIncrementB(increment2, sizeName);
                }
            }
            else if (preselectedType == typeof(NotchNode))
            {
                foreach (var node in selectedNodes)
                {
                    var notch = node as NotchNode;
                    notch.SetWidthIncrement(increment, sizeName);
                    notch.SetHeightIncrement(increment2, sizeName);
                    notch.SetRadiusIncrement(increment3, sizeName);
                }
            }

            return Result.Success;
        }

        /// <summary>
        /// Keeps only the nodes whose type equals that of the first selected object's node. Later
        /// objects of other types are dropped. For example, a selection of Margin, Notch and Margin
        /// returns two MarginNodes with selectedType set to MarginNode. With nothing selected, it
        /// returns an empty list and a null type.
        /// </summary>
        private List<PatternNode> GetPreselectedNodes(RhinoDoc doc, out Type selectedType)
        {
            var objs = doc.Objects.GetSelectedObjects(false, false);
            var nodes = new List<PatternNode>();
            selectedType = null;

            foreach(var obj in objs)
            {
                var node = NodeRegistry.AcquireNode(doc, obj, false);
                if(selectedType == null)
                {
                    nodes.Add(node);
                    selectedType = nodes[0].GetType();
                }
                else if(node.GetType() == selectedType)
                {
                    nodes.Add(node);
                }
            }

            return nodes;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            // Item 1 holds the state to return to on undo, and item 2 the state for redo.
            var data = tag as Tuple<List<Snapshot>, List<Snapshot>>;
            var undo_nodes = data.Item1;
            var redo_nodes = data.Item2;

            if (!isRedo)
            {
                for (int i = 0; i < undo_nodes.Count; i++)
                {
                    undo_nodes[i].Restore();
                    // After restoring, the entry is replaced with a fresh snapshot of the node's
                    // current state, so repeated undo/redo cycles keep working from stored
                    // snapshots.
                    undo_nodes[i] = Snapshot.Create(undo_nodes[i].Node);
                }
            }
            else
            {
                for (int i = 0; i < redo_nodes.Count; i++)
                {
                    redo_nodes[i].Restore();
                    redo_nodes[i] = Snapshot.Create(redo_nodes[i].Node);
                }
            }
        }
    }
}
