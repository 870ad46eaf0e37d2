/*
 * Resets grading on the curves the user selects. Each selected object that resolves to a pattern
 * node is snapshotted; every BaseCurveNode among them then gets a fresh SimpleAnchorRule and an
 * empty GradeLikeGroup, and all nodes are snapshotted again. The two snapshot lists form the undo
 * data, and UndoRedo restores one list or the other.
 */
using System;
using System.Collections.Generic;
using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("6cac8e3a-4e44-434c-bfda-fef009147361")]
    public class CleanGradingInfoCmd : ExceptionSafeCommand
    {
        static CleanGradingInfoCmd _instance;
        public CleanGradingInfoCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the CleanGradingInfoCmd command.</summary>
        public static CleanGradingInfoCmd Instance => _instance;

        public override string EnglishName => "J_CleanGrading";

        protected override string CommandContextHelpUrl
        {
            get
            {
                return System.IO.Path.Combine(Utility.DocPath, "Grade", "cleargrading.html");
            }
        }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            List<PatternNode> curves = new List<PatternNode>();
            using (var go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Please select lines to clear grading informations from"));
                // At least one object is required, and 0 as the maximum sets no upper limit.
                if (go.GetMultiple(1, 0) != GetResult.Object)
                    return Result.Cancel;

                for (int i = 0; i < go.ObjectCount; i++)
                {
                    // Objects with no registered node are skipped, so the lists below may be
                    // shorter than the selection.
                    var node = NodeRegistry.Get(doc, go.ObjectAt(i).ObjectId);
                    if (node != null)
                        curves.Add(node);
                }
            }

            // Snapshots cover every selected node, including ones the loop below leaves unchanged.
            List<Snapshot> before = new List<Snapshot>();
            for (int i = 0; i < curves.Count; i++)
                before.Add(Snapshot.Create(curves[i]));

            var gradeProcessor = GradeProcessor.FromDoc(doc);
            foreach (var node in curves)
            {
                // Only base curves are reset; other node kinds keep their state.
                if (node is BaseCurveNode baseCurveNode)
                {
                    baseCurveNode.AssignGradeAnchorRule(gradeProcessor, new SimpleAnchorRule());
                    baseCurveNode.GradeLikeGroup = string.Empty;
                }
            }

            List<Snapshot> after = new List<Snapshot>();
            for (int i = 0; i < curves.Count; i++)
                after.Add(Snapshot.Create(curves[i]));

            RegisterUndo(doc, "Clean gradeing info", new Tuple<List<Snapshot>, List<Snapshot>>(before, after));

            return Result.Success;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            var tuple = tag as Tuple<List<Snapshot>, List<Snapshot>>;
            var gradeProcessor = GradeProcessor.FromDoc(doc);
            var curveNodeBefore = tuple.Item1;
            var curveNodeAfter = tuple.Item2;
            if (!isRedo)
            {
                for (int i = 0; i < curveNodeBefore.Count; i++)
                {
                    // After a restore, the entry is replaced by a fresh snapshot of the same node,
                    // so the list holds the state the node now has when the next undo or redo uses
                    // it.
                    curveNodeBefore[i].Restore();
                    curveNodeBefore[i] = Snapshot.Create(curveNodeBefore[i].Node);
                }
            }
            else
            {
                for (int i = 0; i < curveNodeAfter.Count; i++)
                {
                    curveNodeAfter[i].Restore();
                    curveNodeAfter[i] = Snapshot.Create(curveNodeAfter[i].Node);
                }
            }
        }
    }
}
