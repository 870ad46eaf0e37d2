/*
 * Renames pattern parts in bulk through a dialog and makes the whole batch undoable. SafeRun
 * cancels when the document has no part manager or no pattern parts. It then takes a map from old
 * names to new names from the dialog and calls SetName for each entry, printing a single message
 * if any part is missing or rejects its new name. The same map becomes the undo tag. UndoRedo
 * finds parts by new name to restore old names, or by old name to apply the new names again.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;

namespace FenreRio
{
    // ReSharper disable LocalizableElement
    public class RenameAllPartsCmd : ExceptionSafeCommand
    {
        private static RenameAllPartsCmd _instance;

        public RenameAllPartsCmd()
        {
            _instance = this;
        }
        // ReSharper disable once MemberCanBePrivate.Global
        public static RenameAllPartsCmd Instance => _instance;

        // ReSharper disable once ConvertToAutoPropertyWithPrivateSetter
        public override string EnglishName => "J_RenameAllParts";

        protected override string CommandContextHelpUrl => global::System.IO.Path.Combine(Utility.DocPath, "Parts", "partutility.html#rename");

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            if (!PartManager.ExistsForDoc(doc.GetIdFromDoc()))
            {
                Logger.Error("Part manager does not exist");
                return Result.Cancel;
            }

            var partManager = PartManager.AcquireFromDoc(doc);

            if (partManager.PatternPartCount == 0)
            {
                Logger.Error("No pattern parts in this file");
                return Result.Cancel;
            }

            // Replaced by the dialog's map when the dialog is accepted; a cancelled dialog returns
            // before this value is used.
            var nameMapping = new Dictionary<string, string>();
            using (var dialog = new RenamePartsDialog(partManager))
            {
                if (!dialog.ShowSemiModalEto(doc))
                {
                    return Result.Cancel;
                }

                nameMapping = dialog.PartsToRename;
            }

            var renameErrorOccurred = false;
            foreach (var oldName in nameMapping.Keys)
            {
                var part = partManager.Get(oldName);
                // A failed rename does not stop the loop; the remaining entries are still tried.
                if (part == null || !part.SetName(nameMapping[oldName]))
                {
                    renameErrorOccurred = true;
                }
            }

            if (renameErrorOccurred)
            {
                RhinoApp.WriteLine("Error during rename for one or more parts");
            }

            // Registered even when some renames failed. Entries whose part cannot be found under
            // the expected name are then skipped by the null-conditional calls in UndoRedo.
            RegisterUndo(doc, "Rename all parts", nameMapping);

            return Result.Success;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            var partManager = PartManager.AcquireFromDoc(doc);
            var mapping = tag as Dictionary<string, string>;

            if (!isRedo)
            {
                // Example: the entry A→B is undone by finding the part now named B and naming it A
                // again.
                foreach (var originalName in mapping.Keys)
                {
                    var newName = mapping[originalName];
                    var part = partManager.Get(newName);
                    part?.SetName(originalName);
                }
            }
            else
            {
                // Redo looks each part up by its original name and applies the mapped new name.
                foreach (var originalName in mapping.Keys)
                {
                    var part = partManager.Get(originalName);
                    part?.SetName(mapping[originalName]);
                }
            }
        }
    }
}
