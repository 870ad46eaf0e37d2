/*
 * Imports chosen parts of a DXF file into the document's part manager and registers an undo step
 * for the import. In interactive mode the file comes from an open-file dialog, and the
 * configuration and parts come from ImportDxfForm. In scripted mode both come from command-line
 * strings. The part list is copied before DxfImporter.Import runs, and this copy travels with the
 * file path, configuration index and part names as the undo tag, so UndoRedo can remove the parts
 * added since or repeat the same import.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("4b43bae7-a13b-4d8d-addb-8c3138e32842")]
    public class DxfRebuildCmd : ExceptionSafeCommand
    {
        private static DxfRebuildCmd _instance;
        public DxfRebuildCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the DxfRebuildCmd command.</summary>
        public static DxfRebuildCmd Instance => _instance;

        public override string EnglishName => "J_DxfRebuild";
        protected override string CommandContextHelpUrl => Utility.DocPath + @"\Utility\dxfrebuild.html";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            string filepath = null;
            int configIndex = -1;
            List<string> parts = null;
            if (mode == RunMode.Interactive)
            {
                using (var dlg = new System.Windows.Forms.OpenFileDialog())
                {
                    dlg.CheckFileExists = true;
                    dlg.Filter = "AutoCAD Drawing Exchange (.dxf)|*.dxf";
                    var result = dlg.ShowDialog();
                    filepath = dlg.FileName;
                    if (result != System.Windows.Forms.DialogResult.OK)
                    {
                        return Result.Cancel;
                    }
                }
                // The second argument is true here and false in the scripted branch; a failed
                // check ends the command with Failure.
                if(!DxfImporter.CheckValidVersion(filepath, true))
                {
                    return Result.Failure;
                }
                using (var dialog = new global::FenreRio.UX.ImportDxfForm(filepath))
                {
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    {
                        return Result.Cancel;
                    }
                    // ConfigIndex and SelectedParts are read only after the form has returned OK.
                    configIndex = dialog.ConfigIndex;
                    parts = dialog.SelectedParts;
                }
            }
            else
            {
                using(var getFile = new GetString())
                {
                    OptionInteger configIndexOptInt = new OptionInteger(0);
                    getFile.SetCommandPrompt("Name of the dxf file to import");
                    getFile.AddOptionInteger("ConfigIndex", ref configIndexOptInt);
                    var result = getFile.Get();
                    // Choosing the ConfigIndex option returns Option and prompts again, so the
                    // loop ends only on a typed string or a cancel.
                    while (result == GetResult.Option)
                    {
                        result = getFile.Get();
                    }
                    if (result != GetResult.String)
                    {
                        return Result.Cancel;
                    }
                    filepath = getFile.StringResult();
                    // Stays 0 when the option was never changed.
                    configIndex = configIndexOptInt.CurrentValue;
                }
                if(!DxfImporter.CheckValidVersion(filepath, false))
                {
                    return Result.Failure;
                }
                using (var getPartIndexes = new GetString())
                {
                    getPartIndexes.SetCommandPrompt("Insert the indexes of the parts to import");
                    // Pressing Enter with no text returns Nothing, which leaves parts null, and
                    // null is passed to Import as it is.
                    getPartIndexes.AcceptNothing(true);
                    var result = getPartIndexes.Get();
                    if (result != GetResult.String && result != GetResult.Nothing)
                    {
                        return Result.Cancel;
                    }
                    if (result == GetResult.String)
                    {
                        // Entries are zero-based indexes into the part names of the chosen
                        // configuration, separated by commas. With five names, "0,2" picks the
                        // first and third, while "5" is out of range, is logged and cancels the
                        // whole command.
                        string[] ids = getPartIndexes.StringResult().Split(',');
                        parts = new List<string>();
                        var allParts = DxfImporter.GetPartNames(filepath, configIndex);
                        foreach (var id in ids)
                        {
                            int listIndex = -1;
                            int.TryParse(id, out listIndex);
                            if (listIndex < 0 || listIndex >= allParts.Count)
                            {
                                Logger.Error("Index of selected part in dxfrebuild out of bound");
                                return Result.Cancel;
                            }
                            parts.Add(allParts[listIndex]);
                        }
                    }
                }
            }
            // A copy taken before the import, so the undo tag holds only the parts that existed
            // beforehand.
            var previousPartList = new List<PartLike>(PartManager.AcquireFromDoc(doc));
            if (!DxfImporter.Import(doc, filepath, configIndex, parts))
            {
                RhinoApp.WriteLine(I18n.Tr("Cannot import given file"));
                return Result.Failure;
            }
            // The tuple layout must match the cast in UndoRedo, which reads the tag back as
            // Tuple<List<PartLike>, string, int, List<string>>.
            RegisterUndo(doc, "Undo DXF rebuild", Tuple.Create(previousPartList, filepath, configIndex, parts));
            return Result.Success;
        }

        /// <summary>
        /// Undo removes by name each pattern part that is not in the saved list, so only parts that
        /// appeared after the snapshot are taken out. Redo runs the same import again with the
        /// saved path, configuration index and part names, and ignores its result.
        /// </summary>
        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            var manager = PartManager.AcquireFromDoc(doc);
            var data = tag as Tuple<List<PartLike>, string, int, List<string>>;
            var partList = data.Item1;
            var filepath = data.Item2;
            var configIndex = data.Item3;
            var selectedParts = data.Item4;
            if (!isRedo)
            {
                foreach (var part in manager.GetPatternParts())
                {
                    if (!partList.Contains(part))
                    {
                        manager.Remove(part.Name);
                    }
                }
            }
            else
            {
                DxfImporter.Import(doc, filepath, configIndex, selectedParts);
            }
        }
    }
}
