/*
 * Makes another size of the grade table the sample size, optionally regrading the document to it.
 * Exec asks for an existing size name other than the current sample and for a Scale toggle, then
 * serializes the grade processor into a buffer before touching anything. When scaling, each active
 * base curve is replaced by its cached curve for the new size, center points move to their graded
 * positions, and override centers shift by their increment times the change in size index,
 * filtered through CheckCenterOverridesToUpdate. The table is then renamed and recolored, caches
 * are cleared, a second buffer is written, and both buffers are registered for UndoRedo to read
 * back.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Command = Rhino.Commands.Command;
using Result = Rhino.Commands.Result;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("f885d36a-2065-41fc-9973-c938f5f394eb")]
    public class ChangeSampleSizeCmd : GenericGradeCommand
    {
        static ChangeSampleSizeCmd _instance;
        public ChangeSampleSizeCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the ChangeSampleSizeCmd command.</summary>
        public static ChangeSampleSizeCmd Instance => _instance;

        public override string EnglishName => "J_ChangeSampleSize";

        protected override string CommandContextHelpUrl
        {
            get
            {
                return System.IO.Path.Combine(Utility.DocPath, "Grade", "gradeutils.html#change");
            }
        }

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            // Pinned graded lines are cleared before anything changes; the conduit is acquired
            // again near the end to reevaluate whatever is pinned then.
            var undoneGradedLines = GradedLinePinningConduit.Acquire(doc);
            undoneGradedLines.Clear();

            var gradeProcessor = GradeProcessor.FromDoc(doc);

            string newSizeName = "";
            using (GetString gs = new GetString())
            {
                gs.SetCommandPrompt(I18n.Tr("Enter the new sample size name"));
                if (gs.Get() != GetResult.String)
                    return Result.Cancel;
                newSizeName = gs.StringResult();
            }
            // Choosing the current sample size ends the command as a cancel, before any state is
            // serialized or undo is registered.
            if (newSizeName == gradeProcessor.Table.SampleSizeName)
                return Result.Cancel;
            // The name must match an existing size exactly, since C# string equality is ordinal
            // and case-sensitive.
            if (gradeProcessor.Table.Sizes.Find(x => x.Name == newSizeName) == null)
            {
                RhinoApp.WriteLine(I18n.Tr("New sample size must be an existent size"));
                return Result.Cancel;
            }
            bool scaleCurves = true;
            var scaleOption = new OptionToggle(scaleCurves, "Nope", "Yeah");
            using (var go = new GetOption())
            {
                go.AddOptionToggle("Scale", ref scaleOption);
                // Only a result of picking the option continues, and CurrentValue is read after
                // that pick; any other result cancels.
                if (go.Get() != GetResult.Option)
                    return Result.Cancel;
                scaleCurves = scaleOption.CurrentValue;
            }

            // The pre-change state is written into a 102,400-byte buffer before any geometry or
            // table edit, so undo can read back the original processor.
            byte[] oldState = new byte[1024 * 100];
            using (var archive = PatternWriter.FromMemory(oldState))
            {
                gradeProcessor.Write(archive);
            }

            if (scaleCurves)
            {
                // A cancel from the override dialog stops here, before any curve is replaced and
                // without registering undo.
                if (CheckCenterOverridesToUpdate(doc, mode, gradeProcessor, newSizeName, out bool updateOverrides, out var groupOverrideCenterItems) == Result.Cancel)
                    return Result.Cancel;
                var baseCurveNodes = NodeRegistry.GetAllActive<BaseCurveNode>(doc);
                bool resultFlag = true;
                foreach (var node in baseCurveNodes)
                {
                    var onCurve = node.GetCachedCurve(newSizeName);
                    // Each object is made visible for the replace, and the visibility the node
                    // reported beforehand is reapplied to the object found by the same id
                    // afterwards.
                    bool nodeVisibility = node.IsVisible;
                    RhinoObject rhinoObject = doc.Objects.Find(node.RhinoId);
                    rhinoObject.Attributes.Visible = true;
                    rhinoObject.CommitChanges();
                    // A failed replace clears resultFlag, but the loop still handles the remaining
                    // curves; the only consequence is the message below.
                    resultFlag &= doc.Objects.Replace(node.RhinoId, onCurve);
                    RhinoObject rhinoObjectAfterReplace = doc.Objects.Find(node.RhinoId);
                    rhinoObjectAfterReplace.Attributes.Visible = nodeVisibility;
                    rhinoObjectAfterReplace.CommitChanges();
                }
                if (!resultFlag)
                {
                    RhinoApp.WriteLine(I18n.Tr("Some base curves were not replaced while changing sample size"));
                }
                foreach (var center in gradeProcessor.Centers)
                {
                    // The upper and sole centers are left in place; other centers move only if
                    // they have a point object, with Guid.Empty meaning none.
                    if (center.Name == GradeCenter.UpperCenterName || center.Name == GradeCenter.SoleCenterName)
                        continue;
                    if (center.PointId != Guid.Empty)
                        doc.Objects.Replace(center.PointId, center.GetGradedPosition(gradeProcessor, newSizeName));
                }

                // The index difference is taken while SampleSizeName still holds the old name. For
                // example, old index 3 and new index 5 give diff 2, so an override at (100, 40)
                // with increment (1.5, 0.5) becomes (103, 41).
                var newSizeIndex = gradeProcessor.Table.GetSizeIndex(newSizeName);
                var oldSizeIndex = gradeProcessor.Table.GetSizeIndex(gradeProcessor.Table.SampleSizeName);
                double diff = newSizeIndex - oldSizeIndex;

                foreach (var center in gradeProcessor.Centers)
                {
                    // A center missing from the dialog list defaults to updated, and a listed one
                    // follows its Checked flag; updateOverrides set to false by the dialog
                    // disables every update.
                    var col = groupOverrideCenterItems.Find(cgo => cgo.CenterName == center.Name);
                    bool updateOverrideCenter = updateOverrides && (col?.Checked ?? true);

                    if (center.IsOverride && updateOverrideCenter)
                    {
                        var currentOverride = center.SampleSizeDimension;
                        var increment = center.Increment;
                        var newOverride = new Point2d(currentOverride.X + increment.X * diff, currentOverride.Y + increment.Y * diff);
                        center.SampleSizeDimension = newOverride;
                    }
                }
            }
            // The old name is kept before reassigning so its table row can lose the sample color
            // while the new row gains it.
            var oldSampleSizeName = gradeProcessor.Table.SampleSizeName;
            gradeProcessor.Table.SampleSizeName = newSizeName;
            var oldSampleSizeItem = gradeProcessor.Table.GetSizeItem(oldSampleSizeName);
            oldSampleSizeItem.ResetSizeColor();
            var newSampleSizeItem = gradeProcessor.Table.GetSizeItem(newSizeName);
            newSampleSizeItem.SetSampleSizeColor();

            GradeTablePanel.Refresh();
            // Graded caches are cleared after the rename so results computed against the old
            // sample are not reused.
            PatternUtility.ClearAllGradedCaches(doc);
            var undoneGradedCurves = GradedLinePinningConduit.Acquire(doc);
            undoneGradedCurves.ReevaluatePinnedCurves();
            doc.Views.Redraw();

            // This branch runs only when curves were not scaled, the run is interactive and the
            // user answers Yes.
            if (!scaleCurves && mode == RunMode.Interactive && Dialogs.ShowMessage(I18n.Tr("Do you want to change the model measurement?"), I18n.Tr("Scale sample size"), ShowMessageButton.YesNo, ShowMessageIcon.Question) == ShowMessageResult.Yes)
            {
                // The new sample item takes the old sample's upper and sole lengths and widths,
                // and the table edit then receives the pre-change buffer.
                var sampleSizeItem = gradeProcessor.Table.GetSampleSizeItem();
                sampleSizeItem.UpperLength = oldSampleSizeItem.UpperLength;
                sampleSizeItem.UpperWidth = oldSampleSizeItem.UpperWidth;
                sampleSizeItem.SoleLength = oldSampleSizeItem.SoleLength;
                sampleSizeItem.SoleWidth = oldSampleSizeItem.SoleWidth;
                EditGradeTableCmd.Instance.DoTableEdit(doc, mode, oldState);
            }
            // Written after every edit, including any table edit above, so redo restores the full
            // result.
            byte[] newState = new byte[1024 * 100];
            using (var archive = PatternWriter.FromMemory(newState))
            {
                gradeProcessor.Write(archive);
            }

            GradeTablePanel.Refresh();
            // UndoRedo reads this tuple by position: new size name, processor, pre-change buffer,
            // post-change buffer.
            RegisterUndo(doc, "Change sample size", new Tuple<string, GradeProcessor, byte[], byte[]>(newSizeName, gradeProcessor, oldState, newState));
            return Result.Success;
        }

        /// <summary>
        /// Lists override centers, other than upper and sole, whose grade-like group exists in the
        /// table and maps the old and new sample size to the same size. The dialog appears only
        /// when that list is non-empty and the run is interactive. Cancel aborts the command, and
        /// any result other than Yes turns updateOverrides off. A non-interactive run keeps
        /// updateOverrides true.
        /// </summary>
        private Result CheckCenterOverridesToUpdate(RhinoDoc doc, RunMode mode, GradeProcessor gradeProcessor, string newSizeName, out bool updateOverrides, out List<AskUpdateOverrideDialog.CenterWithGroupOverrideItem> centersWithGroupOverride)
        {
            updateOverrides = true;
            centersWithGroupOverride = new List<AskUpdateOverrideDialog.CenterWithGroupOverrideItem>();
            for (int i = 0; i < gradeProcessor.Centers.Count; i++)
            {
                var center = gradeProcessor.Centers[i];
                if (center.Name == GradeCenter.UpperCenterName)
                    continue;
                if (center.Name == GradeCenter.SoleCenterName)
                    continue;
                if (!center.IsOverride)
                    continue;
                if (string.IsNullOrEmpty(center.GradeLike))
                    continue;
                var like = gradeProcessor.Table.Groups.Find(g => g.Name == center.GradeLike);
                if (like == null)
                    continue;
                var sizeBefore = like.GetMappedSize(gradeProcessor.Table.SampleSizeName, "");
                var placeholderPredictedAfter = like.GetMappedSize(newSizeName, "");
                // Centers whose group maps the two sample sizes to different sizes are left out of
                // the list, and so default to updated in Exec.
                if (sizeBefore != placeholderPredictedAfter)
                    continue;
                centersWithGroupOverride.Add(new AskUpdateOverrideDialog.CenterWithGroupOverrideItem(doc, center.Name, like.Name, placeholderPredictedAfter, true));
            }
            if (centersWithGroupOverride.Count != 0 && mode == RunMode.Interactive)
            {
                using var dia = new AskUpdateOverrideDialog(gradeProcessor.Table.SampleSizeName, newSizeName, centersWithGroupOverride);
                dia.ShowModalEto(RhinoEtoApp.MainWindow);
                if (dia.DialogResult == DialogResult.Cancel)
                    return Result.Cancel;
                if (dia.DialogResult != DialogResult.Yes)
                    updateOverrides = false;
            }
            return Result.Success;
        }


        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            var tuple = tag as Tuple<string, GradeProcessor, byte[], byte[]>;
            var oldSizeName = tuple.Item1;
            var gradeProcessor = tuple.Item2;
            var oldState = tuple.Item3;
            var newState = tuple.Item4;
            if (isRedo)
            {
                if (newState != null)
                {
                    using var arch = PatternReader.FromMemory(newState);
                    gradeProcessor.Read(arch);
                }
                // Item1 is the size chosen in Exec, so redo sets it as the sample size after
                // reading the post-change state; undo relies on the pre-change buffer alone.
                gradeProcessor.Table.SampleSizeName = oldSizeName;
            }
            else
            {
                if (oldState != null)
                {
                    using var arch = PatternReader.FromMemory(oldState);
                    gradeProcessor.Read(arch);
                }
            }
            // Runs after either branch, so the restored sample size is colored and cached graded
            // results are cleared.
            gradeProcessor.Table.GetSampleSizeItem().SetSampleSizeColor();
            PatternUtility.ClearAllGradedCaches(doc);
            GradeTablePanel.Refresh();
            doc.Views.Redraw();
        }
    }
}
