/*
 * Assigns grade groups to curves and grade centers. In interactive mode this goes through the
 * assignment dialog; otherwise it goes through command-line prompts. Both paths yield a list of
 * UndoData entries that record each changed item's old and new group, keyed by curve node id or by
 * center name. Afterwards graded caches are cleared, pinned curves reevaluated and the list
 * registered for undo. UndoRedo walks the list and sets each item to its old or new group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using Eto.Forms;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input.Custom;

using IxdeTo;
using IxdeTo.Grade;
using FenreRio.UX;

namespace FenreRio
{
    [Guid("e91114f2-0540-4460-834a-c44d7e471c88")]
	public class GradeGroupAssignCmd : GenericGradeCommand
    {
        /// <summary>
        /// Set by the constructor to the most recently created instance and returned by Instance.
        /// </summary>
        private static GradeGroupAssignCmd _instance;

        public GradeGroupAssignCmd()
        {
            _instance = this;
        }

        public static GradeGroupAssignCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get
            {
                return "J_GradeGroupAssign";
            }
        }

        protected override string CommandContextHelpUrl
        {
            get { return Path.Combine(Utility.DocPath, "Grade", "gradegroup.html#assign"); }
        }

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            GradeProcessor gradeProc = GradeProcessor.FromDoc(doc);
            List<GradeGroupAssignmentDialog.UndoData> undoData;

            // Run the dialog in interactive mode
            if (mode == RunMode.Interactive)
            {
                using (GradeGroupAssignmentDialog dlg = new GradeGroupAssignmentDialog(doc, gradeProc))
                {
                    EtoUtils.ShowSemiModalEto(dlg, doc);
                    // The undo data is read before the dialog is disposed at the end of the using
                    // block.
                    undoData = dlg.GetUndoData();
                }
            }
            else
            {
                undoData = RunAsMacro(doc, gradeProc);
            }

            // This runs, and undo is registered, on every path, including when nothing was
            // changed; the command always returns Success.
            PatternUtility.ClearAllGradedCaches(doc);

            // Init pinning and evaluate it
            GradedLinePinningConduit pinningConduit = GradedLinePinningConduit.Acquire(doc);
            // Unlike the transfer command, pinned curves are reevaluated without first checking
            // HasCurves.
            pinningConduit.ReevaluatePinnedCurves();

            RegisterUndo(doc, "Grade group assign", Tuple.Create(gradeProc, undoData));

            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Each picked item is toggled: an item already in the named group is cleared to an empty
        /// string, any other item is set to that group. With group "A", a curve in "A" becomes ""
        /// and a curve in "B" becomes "A".
        /// </summary>
        private static List<GradeGroupAssignmentDialog.UndoData> RunAsMacro(RhinoDoc doc, GradeProcessor proc)
        {
            // 1. Get the group to use
            string groupName = "";

            using (GetString GetGroup = new GetString())
            {
                GetGroup.SetCommandPrompt("Group to assign");
                GetGroup.Get();
                groupName = GetGroup.StringResult();
            }

            // 2. Get the points and curves to modify
            List<GradeGroupAssignmentDialog.UndoData> undoList = new List<GradeGroupAssignmentDialog.UndoData>();

            // 2a. get curves
            using (CustomGetObject GetPath = new CustomGetObject(doc, RunMode.Scripted))
            {
                GetPath.SetCommandPrompt("Curves to assign");
                // A minimum of 0 and a maximum of -1 allow any number of curves, including none.
                GetPath.GetMultiple(0, -1);

                // Each selected object is taken as a CurveObject.
                foreach (CurveObject obj in GetPath.ObjectList)
                {
                    // try to retrieve the node
                    BaseCurveNode node = NodeRegistry.Get<BaseCurveNode>(doc.GetIdFromDoc(), obj.Id);
                    // Objects with no registered curve node are skipped and get no undo entry.
                    if (node != null)
                    {
                        GradeGroupAssignmentDialog.UndoData data = new GradeGroupAssignmentDialog.UndoData()
                        {
                            NodeId = node.RhinoId,
                            OldGroup = node.GradeLikeGroup
                        };

                        if (node.GradeLikeGroup == groupName)
                        {
                            node.GradeLikeGroup = "";
                        }
                        else
                        {
                            node.GradeLikeGroup = groupName;
                        }

                        // Read after the toggle, so it holds the group the curve actually ended up
                        // in.
                        data.NewGroup = node.GradeLikeGroup;
                        undoList.Add(data);
                    }
                }
            }

            // 2b.Get points
            using (GetPoint GetPoint = new GetPoint())
            {
                GetPoint.SetCommandPrompt("Grade centers to assign");
                // Points are picked repeatedly until the get returns anything other than a point,
                // such as on Enter or Escape.
                while (GetPoint.Get() == Rhino.Input.GetResult.Point)
                {
                    GradeCenter gc = proc.GetCenter(GetPoint.Point(), true);
                    // Picks that hit no center are ignored.
                    if (gc != null)
                    {
                        GradeGroupAssignmentDialog.UndoData data = new GradeGroupAssignmentDialog.UndoData()
                        {
                            CenterName = gc.Name,
                            OldGroup = gc.GradeLike
                        };

                        if (gc.GradeLike == groupName)
                        {
                            // Centers change group through SetGradeLike with the processor, while
                            // curves set GradeLikeGroup directly.
                            gc.SetGradeLike(proc, "");
                        }
                        else
                        {
                            gc.SetGradeLike(proc, groupName);
                        }

                        data.NewGroup = gc.GradeLike;
                        undoList.Add(data);
                    }
                }
            }

            return undoList;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            var tuple = tag as Tuple<GradeProcessor, List<GradeGroupAssignmentDialog.UndoData>>;
            GradeProcessor gradeProc = tuple.Item1;
            List<GradeGroupAssignmentDialog.UndoData> undoList = tuple.Item2;

            foreach (GradeGroupAssignmentDialog.UndoData item in undoList)
            {
                // Redo applies NewGroup and undo applies OldGroup, whichever path recorded the
                // entry.
                string targetGroupName = isRedo ? item.NewGroup : item.OldGroup;
                if (item.IsCenter())
                {
                    // Center entries are found again by name; the lookup result is used without a
                    // null check.
                    GradeCenter gc = gradeProc.GetCenter(item.CenterName);
                    gc.SetGradeLike(gradeProc, targetGroupName);
                }
                else
                {
                    // Curve entries are found by node id; a node that no longer exists is skipped.
                    BaseCurveNode node = NodeRegistry.Get(doc, item.NodeId) as BaseCurveNode;
                    if (node != null)
                    {
                        node.GradeLikeGroup = targetGroupName;
                    }
                }
            }
        }
	}
}
