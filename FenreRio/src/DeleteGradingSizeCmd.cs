/*
 * Deletes chosen sizes from the document's grade table and lets the deletion be undone and redone.
 * Exec asks for a count, then for that many size indexes. It records each valid, non-sample size
 * that has not already been chosen, together with the value every group maps it to. It then
 * removes the recorded sizes from the highest index down and registers the records as undo data.
 * UndoRedo either repeats that removal or reinserts each saved size and its group mappings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo;
using IxdeTo.Grade;

namespace FenreRio
{
    [Guid("8cc94cce-1402-476e-b26b-e0834fd73e70")]
    public class DeleteGradingSizeCmd : GenericGradeCommand
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command.
        /// </summary>
        private static DeleteGradingSizeCmd _instance;
        public DeleteGradingSizeCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the DeleteGradingSizeCmd command.</summary>
        public static DeleteGradingSizeCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_DeleteGradingSize"; }
        }

        protected override string CommandContextHelpUrl
        {
            get { return System.IO.Path.Combine(Utility.DocPath, "Grade", "gradetable.html#add_remove"); }
        }

        /// <summary>
        /// Snapshot of one deleted size: its index in the table before any removal, the size object
        /// itself, and each group's mapped value keyed by group name.
        /// </summary>
        struct UndoSupport
        {
            public int Index;
            public SizeItem Item;
            public Dictionary<string, string> GroupMap;
        }

        protected internal override Rhino.Commands.Result Exec(RhinoDoc doc, RunMode mode)
        {

            List<UndoSupport> undoVar = new List<UndoSupport>();
            GradeProcessor processor = GradeProcessor.FromDoc(doc);
            // The first number is how many index prompts follow; zero or a negative count skips
            // the loop and ends in Cancel below.
            int sizeToDelete = 0;
            using (GetInteger gi = new GetInteger())
            {
                if (gi.Get() != GetResult.Number) return Rhino.Commands.Result.Cancel;
                sizeToDelete = gi.Number();
            }
            for (int i = 0; i < sizeToDelete; i++)
            {
                int sizeIndexToDelete = 0;
                using (GetInteger gi = new GetInteger())
                {
                    if (gi.Get() != GetResult.Number) return Rhino.Commands.Result.Cancel;
                    sizeIndexToDelete = gi.Number();
                }

                // An index outside the current table, or a size already chosen, is skipped.
                if (sizeIndexToDelete < 0 || sizeIndexToDelete >= processor.Table.Sizes.Count)
                    continue;
                // Entering the same index twice records it only once, so it is not removed twice.
                if (undoVar.Exists(u => u.Index == sizeIndexToDelete))
                    continue;
                var item = processor.Table.Sizes[sizeIndexToDelete];
                // The table's sample size cannot be deleted; it is reported and skipped while the
                // other chosen sizes are still processed.
                if (processor.Table.SampleSizeName == processor.Table.Sizes[sizeIndexToDelete].Name)
                {
                    RhinoApp.WriteLine(I18n.Tr("Can't delete sample size"));
                    continue;
                }
                var d = new Dictionary<string, string>();
                foreach (var group in processor.Table.Groups)
                {
                    // Dictionary.Add throws if two groups share a name.
                    d.Add(group.Name, group.GetMappedSize(item.Name, ""));
                }
                undoVar.Add(new UndoSupport() { Index = sizeIndexToDelete, Item = item, GroupMap = d });

            }

            // When nothing valid was chosen, the command cancels without touching the table or
            // registering undo.
            if (undoVar.Count == 0)
            {
                return Rhino.Commands.Result.Cancel;
            }
            // Removal runs from the highest index down so earlier removals don't shift the rest:
            // with indexes 2 and 5, removing 5 first leaves 2 valid, whereas removing 2 first
            // would move the old size 5 to 4.
            undoVar.Sort((a, b) => a.Index.CompareTo(b.Index));
            for (int i = undoVar.Count - 1; i > -1; i--)
                processor.Table.RemoveSize(undoVar[i].Index);
            // UndoRedo casts the tag back to exactly this tuple type.
            var tup = Tuple.Create(processor, undoVar);
            RegisterUndo(doc, "Undo add size", tup);
            GradedLinePinningConduit.Acquire(doc).Clear();
            UX.GradeTablePanel.Refresh();
            return Rhino.Commands.Result.Success;
        }

        protected override void UndoRedo(bool isRedo, Rhino.RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            var tup = tag as Tuple<GradeProcessor, List<UndoSupport>>;
            var processor = tup.Item1;
            var undoVar = tup.Item2;
            if (isRedo)
            {
                for (int i = undoVar.Count - 1; i > -1; i--)
                    processor.Table.RemoveSize(undoVar[i].Index);
            }
            else
            {
                foreach (var undoItem in undoVar)
                {
                    // Reinsertion runs in ascending order, so each saved index is a position in
                    // the original table: inserting at 2 and then at 5 restores both sizes.
                    processor.Table.Sizes.Insert(undoItem.Index, undoItem.Item);
                    foreach (var group in processor.Table.Groups)
                    {
                        // A group with no entry in the saved map makes this lookup throw.
                        group.AddSize(undoItem.Item.Name, undoItem.GroupMap[group.Name]);
                    }
                }
            }
            UX.GradeTablePanel.Refresh();
        }
    }
}
