/*
 * Lets the user edit the grading table's fittings in a dialog and applies the result with undo.
 * Exec copies the current fittings and shows the dialog on the table's dictionary. On OK it
 * replaces the table's entries with the dialog's list, clears all graded caches and re-evaluates
 * any pinned graded curves. The undo tag pairs the pre-edit copy with a copy taken afterwards, and
 * UndoRedo loads one of them into the table and repeats the same cache clearing and re-evaluation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IxdeTo;
using IxdeTo.Grade;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Input.Custom;
using static IxdeTo.Grade.GradeTable;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("1e812c9b-f1a5-416d-82be-92494b3d9a8d")]
    public class ShowFittingsCmd : GenericGradeCommand
    {
        ///<summary>The only instance of this command.</summary>
        private static ShowFittingsCmd _instance;
        
        public ShowFittingsCmd()
        {
            _instance = this;
        }
        
        ///<summary>The only instance of the ShowFittingsCmd command.</summary>
        public static ShowFittingsCmd Instance
        {
            get { return _instance; }
        }

        /// <inheritdoc />
        public override string EnglishName
        {
            get
            {
                return "J_ShowFittings";
            }
        }

        /// <inheritdoc />
        protected override string CommandContextHelpUrl
        {
            get { return Path.Combine(Utility.DocPath, "Grade", "gradeutils.html#fitting"); }
        }

        ///<returns>command result</returns>
        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            GradeTable table = GradeProcessor.FromDoc(doc).Table;
            Dictionary<string, Fitting> oldFittings = table.Fittings;
            // Copied before the dialog opens, so these entries are the pre-edit fittings that undo
            // restores.
            Dictionary<string, Fitting> oldFittingsCopy = new Dictionary<string, Fitting>();
            foreach (var kvp in oldFittings)
            {
                oldFittingsCopy.Add(kvp.Key, kvp.Value);
            }

            using (GradeFittingsDialog ggb = new GradeFittingsDialog(table.Fittings))
            {
                // Both a failed dialog and any result other than OK end the command without
                // applying changes or registering undo.
                if (!EtoUtils.ShowSemiModalEto(ggb, doc, null)
                    || ggb.DialogResult != Eto.Forms.DialogResult.Ok)
                {
                    return Result.Failure;
                }
                // Entries are keyed by FittingCode, so two fittings with the same code make Add
                // throw.
                table.Fittings.Clear();
                foreach (Fitting f in ggb.Fittings)
                {
                    table.Fittings.Add(f.FittingCode, f);
                }
                // Graded results depend on the fittings, so every graded cache is dropped; pinned
                // curves are recomputed and redrawn only when there are any.
                PatternUtility.ClearAllGradedCaches(doc);
                GradedLinePinningConduit pinConduit = GradedLinePinningConduit.Acquire(doc);
                if (pinConduit.HasCurves)
                {
                    pinConduit.ReevaluatePinnedCurves();
                    doc.Views.Redraw();
                }
            }

            // UndoRedo reads this second copy as the new fittings for redo.
            Dictionary<string, Fitting> oldFittingsDup = new Dictionary<string, Fitting>();
            foreach (var kvp in oldFittings)
            {
                oldFittingsDup.Add(kvp.Key, kvp.Value);
            }
            RegisterUndo(doc, "Show fittings", Tuple.Create(oldFittingsCopy, oldFittingsDup));
            return Result.Success;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            var oldFitNew = tag as Tuple<Dictionary<string, Fitting>, Dictionary<string, Fitting>>;
            GradeProcessor proc = GradeProcessor.FromDoc(doc);
            var oldFittings = oldFitNew.Item1;
            var newFittings = oldFitNew.Item2;
            GradeTable table = proc.Table;
            // Undo refills the table from the pre-edit copy and redo from the post-edit copy; the
            // table's dictionary is cleared first either way.
            if (!isRedo)
            {
                table.Fittings.Clear();
                foreach (var kvp in oldFittings)
                {
                    table.Fittings.Add(kvp.Key, kvp.Value);
                }
            }
            else
            {
                table.Fittings.Clear();
                foreach (var kvp in newFittings)
                {
                    table.Fittings.Add(kvp.Key, kvp.Value);
                }
            }
            // Repeats the cache clearing and pinned-curve re-evaluation from Exec, so graded views
            // match the fittings just loaded.
            PatternUtility.ClearAllGradedCaches(doc);
            GradedLinePinningConduit pinConduit = GradedLinePinningConduit.Acquire(doc);
            if (pinConduit.HasCurves)
            {
                pinConduit.ReevaluatePinnedCurves();
                doc.Views.Redraw();
            }
        }
    }
}
