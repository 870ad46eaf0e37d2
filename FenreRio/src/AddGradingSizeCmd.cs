/*
 * Adds a new size to the document's grade table beside an existing size that the user picks by
 * index, and adds that size to every group of the table. Exec reads the index and a Position
 * toggle, proposes a name, and asks for a name again until it is not already in the table. In each
 * group the new size maps to whatever the parent size maps to. The insertion index, name and
 * parent name go into the undo tag, so UndoRedo can remove the size or create it again. After each
 * change the table is regenerated, graded caches are cleared and the panel is refreshed.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Runtime.InteropServices;
using Rhino.UI;
using IxdeTo;
using IxdeTo.Grade;

namespace FenreRio
{
    [Guid("9c42899d-a9dc-469f-a45e-7691c2f6293e")]
    public class AddGradingSizeCmd : GenericGradeCommand
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command
        /// object.
        /// </summary>
        private static AddGradingSizeCmd _instance;

        public AddGradingSizeCmd()
        {
            _instance = this;
        }

        public static AddGradingSizeCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_AddGradingSize"; }
        }

        protected override string CommandContextHelpUrl
        {
            get
            {
                return System.IO.Path.Combine(IxdeTo.Utility.DocPath, "Grade", "gradetable.html#add_remove");
            }
        }

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            GradeTable table = GradeProcessor.FromDoc(doc).Table;

            // RhinoCommon's OptionToggle takes the initial value, then the off text, then the on
            // text. Starting true therefore shows "Before", and true inserts at the chosen index.
            OptionToggle optPosition = new OptionToggle(true, "After", "Before");
            int index = 0;
            bool add = true;

            using (var getSize = new GetInteger())
            {
                getSize.AddOptionToggle("Position", ref optPosition);
                GetResult sizeRes = getSize.Get();
                // Choosing the Position option returns GetResult.Option, so the prompt repeats
                // until a number or a cancel arrives.
                while (sizeRes == GetResult.Option)
                {
                    sizeRes = getSize.Get();
                }

                if (sizeRes != GetResult.Number)
                {
                    return Result.Cancel;
                }

                index = getSize.Number();
                add = optPosition.CurrentValue;
                // Sizes are indexed from 0, so with 5 sizes only 0..4 are accepted.
                if (index < 0 || index >= table.Sizes.Count)
                {
                    RhinoApp.WriteLine(I18n.Tr("Size index out of range"));
                    return Result.Failure;
                }
            }

            // Example with sizes 0..4 and index 2: Before inserts at 2 and After inserts at 3, so
            // the new size lands on the chosen side of size 2.
            int indexToAdd = add ? index : index + 1;
            // addMid is false only when inserting before the first size or after the last one,
            // where there is no second size to average with.
            bool addMid = !((index == 0 && add) || (index == table.Sizes.Count - 1 && !add));
            // The index comes from the user and was checked above to lie within 0..Count-1.
            SizeItem newSizeParent = table.Sizes[index];
            // The neighbour is the size on the insertion side. The Max/Min clamp keeps the lookup
            // in range at the two ends.
            SizeItem newSizeNeighbor = add ? table.Sizes[Math.Max(0, index - 1)] : table.Sizes[Math.Min(index + 1, table.Sizes.Count - 1)];

            string name = "";
            double parseParent = newSizeParent.Name.ToDouble(double.NaN);
            double parseNeighbor = newSizeNeighbor.Name.ToDouble(double.NaN);
            if (addMid && !double.IsNaN(parseParent) && !double.IsNaN(parseNeighbor))
            {
                // Example: parent "40" and neighbour "41" give "40.50", formatted with two
                // decimals.
                name = ((parseParent + parseNeighbor) / 2).ToInvariantString("F2");
            }
            else
            {
                // Used at the two ends or when either name is not numeric; for example "M" becomes
                // "M (1)".
                name = newSizeParent.Name + " (1)";
            }

            bool askForName = true;
            while (askForName)
            {
                // Interactive runs show a dialog seeded with the proposed name. Scripted runs read
                // a name from the command line, where the proposal is not offered.
                if (mode == RunMode.Interactive)
                {
                    using (var dlg = new UX.AddGradingSizeDialog(name)) {
                        EtoUtils.ShowSemiModalEto(dlg, doc, RhinoEtoApp.MainWindow);
                        if (dlg.DialogResult != Eto.Forms.DialogResult.Ok)
                        {
                            return Result.Cancel;
                        }

                        name = dlg.SizeName;
                    }
                }
                else
                {
                    using (var getString = new GetString())
                    {
                        getString.SetCommandPrompt(I18n.Tr("Enter the new size name"));
                        GetResult nameRes = getString.Get();
                        while (nameRes == GetResult.Option)
                        {
                            nameRes = getString.Get();
                        }

                        if (nameRes != GetResult.String)
                        {
                            return Result.Cancel;
                        }

                        name = getString.StringResult();
                    }
                }

                // A name already in the table is rejected and the loop asks again, so size names
                // stay unique.
                if (table.GetSizeItem(name) != null)
                {
                    RhinoApp.WriteLine(I18n.Tr("Size name already exist, please choose another name"));
                }
                else
                {
                    askForName = false;
                }
            };

            SizeItem newSize = table.CreateNewSize(name, indexToAdd);

            foreach (var group in table.Groups)
            {
                // Each group maps the new size to the parent's mapped size, with an empty string
                // passed as the fallback.
                group.AddSize(newSize.Name, group.GetMappedSize(newSizeParent.Name, ""));
            }

            // The tag keeps the table itself along with the insertion index, name and parent name.
            RegisterUndo(doc, "Undo add size", Tuple.Create(table, indexToAdd, name, newSizeParent.Name));
            table.Regenerate();
            PatternUtility.ClearAllGradedCaches(doc);

            UX.GradeTablePanel.Refresh();

            return Result.Success;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);

            // The four items must keep the order used by Tuple.Create in Exec.
            var tuple = tag as Tuple<GradeTable, int, string, string>;
            var table = tuple.Item1;
            var index = tuple.Item2;
            var name = tuple.Item3;
            var parentName = tuple.Item4;

            if (isRedo)
            {
                // Redo regenerates the table, as undo does.
                SizeItem newSize = table.CreateNewSize(name, index);

                foreach (var group in table.Groups)
                {
                    group.AddSize(newSize.Name, group.GetMappedSize(parentName, ""));
                }

                table.Regenerate();
            }
            else
            {
                // Undo removes the entry at the stored insertion index, where CreateNewSize placed
                // it, and also removes the name from each group.
                table.Sizes.RemoveAt(index);

                foreach (var group in table.Groups)
                {
                    group.RemoveSize(name);
                }

                table.Regenerate();
            }

            PatternUtility.ClearAllGradedCaches(doc);
            UX.GradeTablePanel.Refresh();
        }
    }
}
