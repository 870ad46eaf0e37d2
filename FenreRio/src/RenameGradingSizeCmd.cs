/*
 * Renames one size in the grading table and makes the rename undoable. Exec reads the old and then
 * the new name as two strings and lets the table perform the rename. It registers undo with the
 * name pair only when the table reports success, and UndoRedo renames in the matching direction
 * and refreshes the grade table panel.
 */
using System;
using System.IO;
using IxdeTo;
using IxdeTo.Grade;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
    public class RenameGradingSizeCmd : GenericGradeCommand
    {
        ///<summary>The only instance of this command.</summary>
        private static RenameGradingSizeCmd _instance;
        
        public RenameGradingSizeCmd()
        {
            _instance = this;
        }
        
        ///<summary>The only instance of the RenameGradingSizeCmd command.</summary>
        public static RenameGradingSizeCmd Instance
        {
            get { return _instance; }
        }

        /// <inheritdoc />
        public override string EnglishName
        {
            get { return "J_RenameGradingSize"; }
        }

        /// <inheritdoc />
        protected override string CommandContextHelpUrl
        {
            get { return Path.Combine(Utility.DocPath, "Grade", "renamesize.html"); }
        }

        ///<returns>command result</returns>
        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            GradeProcessor processor = GradeProcessor.FromDoc(doc);
            string oldName;
            using (var go = new GetString())
            {
                // Any result other than a typed string, such as a cancel, ends the command before
                // anything changes.
                if (go.Get() != GetResult.String)
                    return Result.Failure;
                oldName = go.StringResult();
            }
            string newName;
            using (var go = new GetString())
            {
                if (go.Get() != GetResult.String)
                    return Result.Failure;
                newName = go.StringResult();
            }
            // The table decides whether the rename is valid; on false nothing is registered and
            // the panel is not refreshed.
            if (processor.Table.RenameSize(oldName, newName) == false)
            {
                return Result.Failure;
            }
            // The tag is the pair (old, new); e.g. renaming "M" to "38" stores ("M", "38").
            RegisterUndo(doc, "Rename size", Tuple.Create(oldName, newName));
            UX.GradeTablePanel.Refresh();
            return Result.Success;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            GradeTable table = GradeProcessor.FromDoc(doc).Table;
            Tuple<string, string> nameTag = tag as Tuple<string, string>;
            // Redo repeats old to new, while undo renames the new name back to the old one.
            if (isRedo) table.RenameSize(nameTag.Item1, nameTag.Item2);
            else table.RenameSize(nameTag.Item2, nameTag.Item1);
            UX.GradeTablePanel.Refresh();
        }
    }
}
