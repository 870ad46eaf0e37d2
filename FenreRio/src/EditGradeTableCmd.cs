/*
 * Edits the grade table's sample measurements and increments, either through a dialog or through
 * macro prompts, with rollback and undo. Exec first serializes the whole grade processor into a
 * buffer. DoTableEdit applies the edit, carries new table increments over to sizes that still used
 * the old ones, and regenerates the table. If the result is invalid, it reloads the processor from
 * that buffer. After a successful edit, a second snapshot is taken, graded caches are cleared, and
 * both snapshots are registered so that undo and redo just reread the matching one.
 */
using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Geometry;
using Rhino.Commands;
using IxdeTo;
using IxdeTo.Grade;
using Rhino.UI;
using Rhino.Display;

namespace FenreRio
{
    [Guid("2648a660-1040-49e8-9e9c-6054980edc6a")]
    public class EditGradeTableCmd : GenericGradeCommand
    {
        /// <summary>
        /// Set by the constructor; Instance returns the most recently constructed command.
        /// </summary>
        static EditGradeTableCmd _instance;
        public EditGradeTableCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the EditGradeTableCmd command.</summary>
        public static EditGradeTableCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_EditGradeTable"; }
        }
        protected override string CommandContextHelpUrl
        {
            get { return System.IO.Path.Combine(Utility.DocPath, "Grade", "gradetable.html"); }
        }

        /// <summary>
        /// Returns false when the edit is cancelled or yields an invalid table. In the invalid case
        /// the processor is restored from memory, which must hold a snapshot that processor.Write
        /// produced before the edit.
        /// </summary>
        internal bool DoTableEdit(RhinoDoc doc, RunMode mode, byte[] memory)
        {
            var processor = GradeProcessor.FromDoc(doc);
            var table = processor.Table;
            Boolean hasSole = processor.SoleCenter != null;
            // The pre-edit increments let EditSizes tell which sizes still followed the table
            // defaults.
            var oldUpper = processor.Table.UpperIncrease;
            var oldSole = processor.Table.SoleIncrease;
            if(mode == RunMode.Interactive)
            {
                using (var dialog = new UX.EditGradeTableDialog(doc, table, hasSole))
                {
                    if (!EtoUtils.ShowSemiModalEto(dialog, doc)) return false;
                }
            }
            else
            {
                // In scripted runs, the creation arguments start from the current sample and
                // increments, and RunAsMacro may change them through ref. If it fails, nothing has
                // been written back yet.
                var sample = table.GetSampleSizeItem();
                var config = new GradeTable.TableCreationArgs()
                {
                    SampleUpperSize = new Point2d(sample.UpperLength, sample.UpperWidth),
                    SampleSoleSize = new Point2d(sample.SoleLength, sample.SoleWidth),
                    SoleIncrease = table.SoleIncrease,
                    UpperIncrease = table.UpperIncrease
                };
                if(!GenerateGradeTableCmd.RunAsMacro(ref config, out var _)) return false;
                sample.UpperLength = config.SampleUpperSize.X;
                sample.UpperWidth = config.SampleUpperSize.Y;
                sample.SoleLength = config.SampleSoleSize.X;
                sample.SoleWidth = config.SampleSoleSize.Y;
                table.UpperIncrease = config.UpperIncrease;
                table.SoleIncrease = config.SoleIncrease;
                // In scripted runs every size receives the new increments, overriding any values
                // set on individual sizes.
                foreach (var size in table.Sizes)
                {
                    size.UpperIncrement = config.UpperIncrease;
                    size.SoleIncrement = config.SoleIncrease;
                }
            }
            // Runs after both the dialog and the scripted path, and ends by regenerating the
            // table.
            EditSizes(table, oldUpper, oldSole, doc.ModelAbsoluteTolerance);
            if (!processor.IsTableValid())
            {
                using (var reader = PatternReader.FromMemory(memory))
                {
                    processor.Read(reader, true);
                }
                UX.GradeTablePanel.Refresh();
                if (mode == RunMode.Interactive)
                {
                    Dialogs.ShowMessage(IxdeTo.I18n.Tr("The generated table is not valid, check your data"), IxdeTo.I18n.Tr("Error while editing table"));
                }

                return false;
            }
            return true;
        }

        protected internal override Rhino.Commands.Result Exec(RhinoDoc doc, RunMode mode)
        {
            var processor = GradeProcessor.FromDoc(doc);
            var table = processor.Table;
            // Fixed 102400-byte buffers hold the serialized processor state for rollback and undo.
            var oldMem = new byte[102400];
            using (var writer = PatternWriter.FromMemory(oldMem))
            {
                processor.Write(writer);
            }
            // The same pre-edit snapshot serves as DoTableEdit's rollback source and as the undo
            // state.
            if(!DoTableEdit(doc, mode, oldMem)) return Rhino.Commands.Result.Cancel;

            var newMem = new byte[102400];
            using (var writer = PatternWriter.FromMemory(newMem))
            {
                processor.Write(writer);
            }
            // Graded caches are cleared because regenerated sizes make cached graded results out
            // of date.
            PatternUtility.ClearAllGradedCaches(doc);
            var conduit = GradedLinePinningConduit.Acquire(doc);
            if (conduit.HasCurves)
            {
                conduit.ReevaluatePinnedCurves();
            }
            UX.GradeTablePanel.Refresh();
            doc.Views.Redraw();
            this.RegisterUndo(doc, "Grade Table edit", Tuple.Create(processor, oldMem, newMem));
            return Rhino.Commands.Result.Success;
        }

        /// <summary>
        /// Undo and redo both replace the processor's entire state by reading one of the saved
        /// snapshots, rather than reversing individual changes.
        /// </summary>
        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            var tup = tag as Tuple<GradeProcessor, Byte[], Byte[]>;
            var processor = tup.Item1;
            var oldMem = tup.Item2;
            var newMem = tup.Item3;
            if (isRedo)
            {
                using (var reader = PatternReader.FromMemory(newMem))
                {
                    processor.Read(reader, true);
                }
            }
            else
            {
                using (var reader = PatternReader.FromMemory(oldMem))
                {
                    processor.Read(reader, true);
                }
            }
            PatternUtility.ClearAllGradedCaches(doc);
            UX.GradeTablePanel.Refresh();
            var conduit = GradedLinePinningConduit.Acquire(doc);
            // Pinned curves are switched off here rather than re-evaluated as in Exec.
            if (conduit.HasCurves) { conduit.Enabled = false; doc.Views.Redraw(); }
        }

        /// <summary>
        /// A size whose increment equals the old table increment within tolerance is treated as
        /// following the default and gets the new one. For example, with old upper (5,2) and new
        /// (6,2), a size at (5,2) becomes (6,2), while one at (4,3) keeps its own value.
        /// </summary>
        private void EditSizes(GradeTable table, Point2d oldUpperIncrement, Point2d oldSoleIncrement, double tolerance)
        {
            for (int i = 0; i< table.Sizes.Count; i++)
            {
                var size = table.Sizes[i];
                if (size.UpperIncrement.EpsilonEquals(oldUpperIncrement, tolerance)) size.UpperIncrement = table.UpperIncrease;
                if (size.SoleIncrement.EpsilonEquals(oldSoleIncrement, tolerance)) size.SoleIncrement = table.SoleIncrease;
            }
            table.Regenerate();
        }
    }
}
