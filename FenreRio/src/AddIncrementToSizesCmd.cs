/*
 * Changes the size increments of the grade table, through a dialog or from macro input, and makes
 * the change undoable with whole-state snapshots. Before any change the processor writes its state
 * into a byte buffer. That buffer is read back when the macro input is cancelled or the resulting
 * table is invalid. After a valid change the new state is written to a second buffer, and both
 * buffers become the undo tag that UndoRedo reads back. A finished change, and each undo or redo,
 * refreshes the panel, re-evaluates pinned curves and clears graded caches.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Rhino.Geometry;
using IxdeTo;
using IxdeTo.Grade;
using Rhino.UI;
using Rhino.DocObjects;

namespace FenreRio
{
    [Guid("661173eb-d8bb-4751-833d-32eb8e36f3bf")]
    public class AddIncrementToSizesCmd : GenericGradeCommand
    {
        private static AddIncrementToSizesCmd _instance;

        public AddIncrementToSizesCmd()
        {
            _instance = this;
        }

        public static AddIncrementToSizesCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_AddIncrementToSizes"; }
        }

        protected override string CommandContextHelpUrl
        {
            get
            {
                return System.IO.Path.Combine(IxdeTo.Utility.DocPath, "Grade", "gradetable.html#increment");
            }
        }

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            GradeProcessor proc = GradeProcessor.FromDoc(doc);

            // Receives the processor's state from before any change.
            byte[] original = new byte[102400];

            using (var pa = PatternWriter.FromMemory(original))
            {
                proc.Write(pa);
            }

            if (mode == RunMode.Interactive)
            {
                using (var dlg = new UX.AddIncrementDialog(proc))
                {
                    // A false dialog result ends the command with Cancel, and no saved state is
                    // read back on this path.
                    if (!EtoUtils.ShowSemiModalEto(dlg, doc, null))
                    {
                        return Result.Cancel;
                    }
                }
            }
            else
            {
                // The current table increments serve as defaults, so an empty answer to either
                // point prompt keeps that value.
                Point2d upperInc = proc.Table.UpperIncrease;
                Point2d soleInc = proc.Table.SoleIncrease;
                string startSizeName = "";
                // If the macro input ends early, the saved state is read back before returning.
                if(!RunAsMacro(ref startSizeName, ref upperInc, ref soleInc))
                {
                    using (var pa = PatternReader.FromMemory(original))
                    {
                        proc.Read(pa, true, false);
                    }

                    return Result.Nothing;
                }

                List<SizeItem> sizeItems = proc.Table.Sizes;
                // Size names are matched exactly, and FindIndex gives -1 when no size has that
                // name.
                int index = sizeItems.FindIndex(x => x.Name == startSizeName);
                if(index == -1)
                {
                    RhinoApp.WriteLine(I18n.Tr("Cannot find given size"));
                    return Result.Nothing;
                }

                // Starting at the first size would change the increment of every size. The command
                // refuses this and points to regenerating the table instead.
                if(index == 0)
                {
                    RhinoApp.WriteLine(I18n.Tr("You are trying to change the increment from the first size. Please regenerate the grading table instead"));
                    return Result.Cancel;
                }

                // Sizes are chained, each size's increment being its step to the next size, as the
                // dialog and the regeneration read it. As in the dialog, the sizes are then
                // regenerated from the sample size, which keeps its measures.
                for(int  j =index; j < sizeItems.Count; j++)
                {
                    // Example: with sizes 38..44 and start 41, sizes 41 through 44 take the new
                    // upper and sole increments, and 38..40 keep theirs.
                    sizeItems[j].UpperIncrement = upperInc;
                    sizeItems[j].SoleIncrement = soleInc;
                }
                proc.Table.Regenerate();
            }

            // A table left invalid by the dialog or the macro is rolled back from the saved
            // buffer, and nothing goes on the undo stack.
            if (!proc.IsTableValid(false))
            {
                using (var pa = PatternReader.FromMemory(original))
                {
                    proc.Read(pa, true, false);
                }

                return Result.Nothing;
            }

            byte[] modified = new byte[102400];

            using (var pa = PatternWriter.FromMemory(modified))
            {
                proc.Write(pa);
            }

            // The tag carries both whole states, so undo and redo do not depend on the table as it
            // is when they run.
            RegisterUndo(doc, "Add increment to sizes", Tuple.Create(original, modified));

            UX.GradeTablePanel.Refresh();

            GradedLinePinningConduit.Acquire(doc).ReevaluatePinnedCurves();
            PatternUtility.ClearAllGradedCaches(doc);

            return Result.Success;
        }

        /// <summary>
        /// Reads the start size name and the two increments from the command line. It returns false
        /// when any prompt ends without an accepted answer, and an empty size name also counts as
        /// false.
        /// </summary>
        private bool RunAsMacro(ref string firstSize, ref Point2d upperInc, ref Point2d soleInc)
        {
            using (var gs = new GetString())
            {
                gs.SetCommandPrompt("Enter the size from which to apply the new increment");
                gs.AcceptNothing(true);
                if(gs.Get() != GetResult.String)
                {
                    return false;
                }

                firstSize = gs.StringResult();
            }

            using (var gp0 = new GetPoint())
            {
                gp0.SetCommandPrompt("Set Upper increment");
                gp0.AcceptNothing(true);
                var res = gp0.Get();
                if(res == GetResult.Point)
                {
                    var pt = gp0.Point();
                    // Only X and Y of the picked point are kept; Z is dropped.
                    upperInc = new Point2d(pt.X, pt.Y);
                }
                else if(res != GetResult.Nothing)
                {
                    return false;
                }
            }

            using (var gp1 = new GetPoint())
            {
                gp1.SetCommandPrompt("Set Sole increment");
                gp1.AcceptNothing(true);
                var res = gp1.Get();
                if (res == GetResult.Point)
                {
                    var pt = gp1.Point();
                    soleInc = new Point2d(pt.X, pt.Y);
                }
                else if (res != GetResult.Nothing)
                {
                    return false;
                }
            }

            return true;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);

            var tuple = tag as Tuple<byte[], byte[]>;
            var proc = GradeProcessor.FromDoc(doc);
            var original = tuple.Item1;
            var modified = tuple.Item2;

            // Undo reads the state from before the change, and redo reads the state after it.
            if (!isRedo)
            {
                using (var pa = PatternReader.FromMemory(original))
                {
                    proc.Read(pa, true, false);
                }
            }
            else
            {
                using (var pa = PatternReader.FromMemory(modified))
                {
                    proc.Read(pa, true, false);
                }
            }

            UX.GradeTablePanel.Refresh();

            GradedLinePinningConduit.Acquire(doc).ReevaluatePinnedCurves();
            PatternUtility.ClearAllGradedCaches(doc);
        }
    }
}
