/*
 * Deletes the document's grade table after an optional confirmation. Exec records each active base
 * curve's anchor rule, deletes every grade point's object, removes the centers those points
 * resolve to, clears the document's processor, and turns off the pinned-line conduit. Undo puts
 * the same processor object back, re-adds the removed centers, reassigns the recorded rules and
 * re-enables the conduit if it was on; redo removes the centers again and clears.
 */
using System;
using System.Collections.Generic;
using IxdeTo;
using IxdeTo.Grade;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Command = Rhino.Commands.Command;
using Result = Rhino.Commands.Result;

namespace FenreRio
{
    public class DeleteGradeTableCmd : GenericGradeCommand
    {
        static DeleteGradeTableCmd _instance;
        public DeleteGradeTableCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the DeleteGradeTableCmd command.</summary>
        public static DeleteGradeTableCmd Instance => _instance;

        public override string EnglishName => "J_DeleteGradeTable";

        protected override string CommandContextHelpUrl
        {
            get
            {
                return System.IO.Path.Combine(Utility.DocPath, "Grade", "gradetable.html#delete_grade");
            }
        }

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            var gradeProcessor = GradeProcessor.FromDoc(doc);
            // Non-interactive runs skip the question, and only an explicit No cancels.
            if (mode == RunMode.Interactive && Dialogs.ShowMessage(I18n.Tr("Are you sure you want to delete the grading table?"), I18n.Tr("Delete grading table"), ShowMessageButton.YesNo, ShowMessageIcon.Question) == ShowMessageResult.No)
                return Result.Cancel;

            var undoneGradedLines = GradedLinePinningConduit.Acquire(doc);
            // Read before the conduit is switched off below, so undo can restore the earlier
            // state.
            var conduitWasEnabled = undoneGradedLines.Enabled;

            Dictionary<BaseCurveNode, GradeAnchorRule> curveNodesBeforeDeletion = new Dictionary<BaseCurveNode, GradeAnchorRule>();
            var allCurves = NodeRegistry.GetAllActive<BaseCurveNode>(doc);
            foreach (var baseCurve in allCurves)
            {
                var baseCurveNode = baseCurve as BaseCurveNode;
                // The rule each curve held before deletion is recorded so undo can assign it
                // again.
                curveNodesBeforeDeletion.Add(baseCurveNode, baseCurveNode.AnchorRule);
            }

            var points = NodeRegistry.GetAllActive<GradePointNode>(doc);
            List<GradeCenter> centersDeleted = new List<GradeCenter>();
            foreach (var point in points)
            {
                // Each point's object is deleted whether or not it resolves to a center; only
                // resolved centers are removed from the processor and kept for undo.
                Utility.DeleteRhinoObject(doc, Utility.FindObject(doc, point.RhinoId));
                var center = (point as GradePointNode).GetCenter();
                if (center != null)
                {
                    centersDeleted.Add(center);
                    gradeProcessor.RemoveCenter(center.Name, true);
                }
            }

            // The local gradeProcessor still refers to the processor after the document is
            // cleared, and that is what undo hands back to RestoreProcessor.
            GradeProcessor.Clear(doc);
            GradeTablePanel.Refresh();
            RegisterUndo(doc, "Delete grade table undo", new Tuple<GradeProcessor, bool, Dictionary<BaseCurveNode, GradeAnchorRule>, List<GradeCenter>>(gradeProcessor, conduitWasEnabled, curveNodesBeforeDeletion, centersDeleted));
            // Disabled only after the undo data, including the earlier Enabled value, has been
            // registered.
            undoneGradedLines.Enabled = false;
            RhinoApp.WriteLine(I18n.Tr("Grade table has been successfully deleted"));
            doc.Views.Redraw();

            return Result.Success;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            var tuple = tag as Tuple<GradeProcessor, bool, Dictionary<BaseCurveNode, GradeAnchorRule>, List<GradeCenter>>;
            var gradeProcessor = tuple.Item1;
            var wasEnabled = tuple.Item2;
            var anchorRule = tuple.Item3;
            var centers = tuple.Item4;
            if (!isRedo)
            {
                GradeProcessor.RestoreProcessor(doc, gradeProcessor);
                // Centers return in deletion order, before the rules are reassigned to their
                // curves.
                foreach (var center in centers)
                    gradeProcessor.AddCenter(center);
                foreach (var gradeRule in anchorRule)
                    gradeRule.Key.AssignGradeAnchorRule(gradeProcessor, gradeRule.Value);
                GradeTablePanel.Refresh();
                if (wasEnabled)
                    GradedLinePinningConduit.Acquire(doc).Enabled = true;
            }
            else
            {
                var centerPointNodes = NodeRegistry.GetAllActive<GradePointNode>(doc);
                // Redo removes the centers through the retained processor before clearing the
                // document again.
                foreach (var center in centers) // redo delete center
                    gradeProcessor.RemoveCenter(center.Name);

                GradeProcessor.Clear(doc);
                GradeTablePanel.Refresh();
            }
        }
    }
}
