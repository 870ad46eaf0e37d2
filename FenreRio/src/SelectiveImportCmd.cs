/*
 * Imports chosen parts of another .3dm file into the current document. The file is read while an
 * import-document slot is active, and this plug-in's own data in the file is read into it. The
 * user then chooses what to bring in: through a dialog in interactive runs, or through
 * command-line toggles in scripted runs. The chosen nodes are written into a cleaned temporary
 * .3dm, which Rhino's _Import command brings in. The imported nodes are then looked up by id,
 * regrouped, and either evaluated or converted to base curves before being selected. The parts
 * created and the node ids per part go into an undo record that UndoRedo replays.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;

using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino;
using Rhino.Input.Custom;

using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino.Input;
using System.Windows.Forms;

namespace FenreRio
{
    /// <summary>
    /// ScriptRunner style is needed because the command runs _Import through RhinoApp.RunScript.
    /// </summary>
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
    [System.Runtime.InteropServices.Guid("E4444B02-4F54-4AF1-AC70-8FF7B03BCE2C")]
    public class SelectiveImportCmd : ExceptionSafeCommand
    {
        static SelectiveImportCmd _instance = null;

        public SelectiveImportCmd()
        {
            _instance = this;
        }

        public static SelectiveImportCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_SelectiveImport"; }
        }

        protected override string CommandContextHelpUrl
        {
            get { return Utility.DocPath + "\\Utility\\dxfrebuild.html#selective_import"; }
        }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            string filePath = null;
            // The numeric id of the current document; it is used to derive the import slot and to
            // close that slot again.
            uint currentDoc = Utility.GetIdFromDoc(doc);

            if (mode == RunMode.Interactive)
            {
                using (OpenFileDialog openDlg = new OpenFileDialog())
                {
                    openDlg.Filter = "Rhino 3D Models (*.3dm)|*.3dm";
                    var dlgRes = openDlg.ShowDialog();
                    // FileName is read before the result is checked, but on cancel the method
                    // returns without using it.
                    filePath = openDlg.FileName;
                    if (dlgRes != System.Windows.Forms.DialogResult.OK)
                    {
                        return Result.Cancel;
                    }
                }
            }
            else
            {
                using (var gs = new GetString())
                {
                    gs.SetCommandPrompt("Please name of file to import");
                    if (gs.Get() != GetResult.String)
                    {
                        return Result.Cancel;
                    }
                    filePath = gs.StringResult();
                }
            }

            // Catches an empty path from either the dialog or the command line.
            if (String.IsNullOrEmpty(filePath))
            {
                Logger.Error("File name is not valid");
                return Result.Failure;
            }

            if (!File.Exists(filePath))
            {
                RhinoApp.WriteLine(I18n.Tr("File doesn't exist"));
                return Result.Cancel;
            }

            // The import flag is held while the file and its plug-in data are read, and it is
            // cleared once that reading has finished or failed.
            NodeUserData.ImportDocument = true;
            File3dm file3dm = File3dm.Read(filePath);
            // The import slot and its part and grade objects are obtained before the read is
            // checked. Every later return first releases the slot with CloseImportDoc.
            uint importId = Utility.ImportDocId(currentDoc);

            PartManager partManager = PartManager.AcquireFromDocId(importId);
            GradeProcessor processor = GradeProcessor.FromDocId(importId);

            if (file3dm == null)
            {
                string errorString = I18n.Tr("Couldn't read selected file");
                if (mode == RunMode.Interactive)
                {
                    MessageBox.Show(errorString, I18n.Tr("Reading error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    RhinoApp.WriteLine(errorString);
                }

                Utility.CloseImportDoc(currentDoc);
                NodeUserData.ImportDocument = false;
                return Result.Failure;
            }

            FenreRio pi = FenreRio.Instance;
            // Only data blocks whose PlugInId equals this plug-in's id are passed to
            // ReadPartOrder; all other blocks in the file are ignored.
            foreach (File3dmPlugInData plugData in file3dm.PlugInData)
            {
                if (plugData.PlugInId == pi.Id)
                {
                    file3dm.PlugInData.TryRead(plugData, pi.ReadPartOrder);
                }
            }

            NodeUserData.ImportDocument = false;

            // Scripted runs set four flags and the part names; ImportGradeCenters keeps the
            // default that ImportConfig gives it.
            SelectiveImportDialog.ImportConfig importConfig = new SelectiveImportDialog.ImportConfig();
            if (mode == RunMode.Interactive)
            {
                using (SelectiveImportDialog dlg = new SelectiveImportDialog(partManager, file3dm))
                {
                    // Closing the dialog without confirming releases the import slot and cancels.
                    if (!EtoUtils.ShowModalEto(dlg))
                    {
                        Utility.CloseImportDoc(currentDoc);
                        return Result.Cancel;
                    }
                    importConfig = dlg.Config;
                }
            }
            else
            {
                using (var gb = new GetOption())
                {
                    gb.AcceptNothing(true);
                    OptionToggle baseCurve = new OptionToggle(true, "No", "Yes");
                    OptionToggle partNameOption = new OptionToggle(true, "No", "Yes");
                    OptionToggle partContent = new OptionToggle(true, "No", "Yes");
                    OptionToggle convertToBaseLines = new OptionToggle(false, "No", "Yes");
                    gb.AddOptionToggle("BaseCurve", ref baseCurve);
                    gb.AddOptionToggle("PartNames", ref partNameOption);
                    gb.AddOptionToggle("PartContent", ref partContent);
                    gb.AddOptionToggle("ConvertToBaseLines", ref convertToBaseLines);
                    // Keeps prompting while options are toggled; any other result, including
                    // Enter, ends the loop and keeps the current values. By default base curves,
                    // part names and part content are on, and conversion is off.
                    do { } while (gb.Get() == GetResult.Option);

                    importConfig.ImportBaseLine = baseCurve.CurrentValue;
                    importConfig.ImportPartsName = partNameOption.CurrentValue;
                    importConfig.ImportPartContent = partContent.CurrentValue;
                    importConfig.ConvertToBaseLines = convertToBaseLines.CurrentValue;
                }

                // In scripted runs, every visible part in the file is chosen whenever names or
                // content are wanted.
                importConfig.PartNames = new List<string>();
                if (importConfig.ImportPartContent || importConfig.ImportPartsName)
                {
                    foreach (PatternPart p in partManager.GetPatternParts(PartManager.VisibleState.Visible))
                    {
                        importConfig.PartNames.Add(p.Name);
                    }
                }

                // When both are on, content takes precedence and the names-only flag is cleared.
                if (importConfig.ImportPartContent && importConfig.ImportPartsName)
                {
                    importConfig.ImportPartsName = false;
                }
            }

            // Grade centers alone do not pass this check; at least one of base curves, part
            // content or part names must be on.
            if (!importConfig.ImportBaseLine && !importConfig.ImportPartContent && !importConfig.ImportPartsName)
            {
                RhinoApp.WriteLine(I18n.Tr("Nothing to import"));
                Utility.CloseImportDoc(currentDoc);
                return Result.Failure;
            }

            // Collects every node to write into the temporary file: base curves, grade points, and
            // then the content of each chosen part.
            List<PatternNode> selectedNodes = new List<PatternNode>();
            if (importConfig.ImportBaseLine)
            {
                var baseNodes = NodeRegistry.GetAllActive(importId, typeof(BaseCurveNode));
                selectedNodes.AddRange(baseNodes);
            }

            if (importConfig.ImportGradeCenters)
            {
                var gradeCenters = NodeRegistry.GetAllActive<GradePointNode>(importId);
                selectedNodes.AddRange(gradeCenters);
            }

            // Only visible parts whose names were chosen are processed.
            List<PatternPart> parts = new List<PatternPart>();
            foreach (PatternPart p in partManager.GetPatternParts(PartManager.VisibleState.Visible))
            {
                if (importConfig.PartNames.Contains(p.Name))
                    parts.Add(p);
            }

            PartManager currentParts = PartManager.AcquireFromDocId(currentDoc);

            List<PatternPart> undoPart = new List<PatternPart>();

            Dictionary<string, string> replaceNames = new Dictionary<string, string>();
            foreach (var part in parts)
            {
                string importPartName = part.Name;

                // Finds a free part name in the current document. For example, if "Front" and
                // "Front (1)" exist, the first check fails and moves on to "Front (1)", the second
                // fails and moves on to "Front (2)", and the third check passes. The search gives
                // up after 99999 tries.
                for (int i = 1; i < 100000; i++)
                {
                    if (!currentParts.Contains(importPartName))
                        break;
                    importPartName = part.Name + " (" + i.ToString() + ")";
                }

                HashSet<PatternNode> coloredCurves = null;
                // Generating lines are only gathered for conversion; otherwise FillNodeList gets
                // null.
                if (importConfig.ConvertToBaseLines)
                {
                    coloredCurves = part.GetGeneratingLines();
                }

                // The part is recorded for undo. replaceNames maps the file's part name to the
                // name used here, so the imported nodes move to a renamed part.
                PatternPart cur = currentParts.Acquire(importPartName);

                undoPart.Add(cur);
                replaceNames.Add(part.Name, cur.Name);

                // Without content import, the part is created but receives no nodes.
                if (importConfig.ImportPartContent)
                {
                    foreach (PatternNode n in part.Nodes)
                    {
                        SelectiveImport.FillNodeList(n, ref selectedNodes, coloredCurves);
                    }
                }
            }

            // The flag is set again while the grade table and the cleaned file are prepared.
            NodeUserData.ImportDocument = true;

            // The file's grade table is only restored when the current document's table is invalid
            // and the imported table is valid.
            if (importConfig.ImportGradeCenters && !GradeProcessor.FromDoc(doc).IsTableValid() && processor.IsTableValid(true))
            {
                GradeProcessor.RestoreProcessor(importId, processor);
            }

            // ChangeNodesPartNames applies replaceNames and returns the node ids for each part
            // name, which redo uses to refill the parts.
            var cleanFile = SelectiveImport.CleanImportFile(selectedNodes, importConfig.ImportGradeCenters ? processor : null, file3dm);

            Dictionary<string, List<Guid>> undoCurrentDic = Utility.ChangeNodesPartNames(selectedNodes, replaceNames);

            // Uses a fixed name in the temp folder, so each run overwrites it; the file is deleted
            // after import or on failure.
            string tempPath = Path.GetTempPath() + "importFile.3dm";

            FileInfo fi = new FileInfo(tempPath);

            // Version 0 writes the file in the current Rhino file format.
            cleanFile.Write(tempPath, 0);

            if (importConfig.ImportGradeCenters)
            {
                GradeProcessor doctGrades = GradeProcessor.FromDoc(doc);
                doctGrades.CreateFromImportData(processor);

                NodeUserData.ImportDocument = false;
            }

            NodeUserData.ImportDocument = false;
            // The import slot is released before _Import runs, so it is closed even if the import
            // fails.
            Utility.CloseImportDoc(currentDoc);

            // If _Import fails, the parts created for this run are removed again, the temporary
            // file is deleted and the command returns Cancel.
            if (!RhinoApp.RunScript("_Import \"" + tempPath + "\"", false))
            {
                RhinoApp.WriteLine(I18n.Tr("Import error"));
                foreach (PatternPart p in undoPart)
                {
                    currentParts.Remove(p.Name);
                }

                fi.Delete();
                return Result.Cancel;
            }

            // Grade-table entries whose curves did not arrive in the document are removed.
            if (importConfig.ImportGradeCenters)
            {
                GradeProcessor doctGrades = GradeProcessor.FromDoc(doc);

                // Remove invalid curve entries from table
                foreach (var center in doctGrades.Centers)
                {
                    foreach (var curve in doctGrades.GetAssignedCurve(center.Name))
                    {
                        if (doc.Objects.Find(curve.RhinoId) == null)
                        {
                            doctGrades.RemoveCurve(center.Name, curve);
                        }
                    }
                }
            }

            // Clears the selection so that only the imported objects end up selected.
            doc.Objects.UnselectAll();

            // Maps each multi-marker group index from the file to a new document group. For
            // example, two markers with file group 3 both land in the first new group created for
            // 3.
            var groups = new Dictionary<int, int>();

            List<PatternNode> patternNodes = new List<PatternNode>();
            foreach (File3dmObject obj3d in cleanFile.Objects)
            {
                var nodeId = obj3d.Attributes.ObjectId;
                // Objects are looked up by the ids they had in the cleaned file; objects with no
                // registered node are skipped.
                var node = NodeRegistry.Get(doc, nodeId);

                if (node != null)
                {
                    {
                        ChainCurveNode chainNode = node as ChainCurveNode;
                        if (chainNode != null)
                            CopyHints(chainNode, selectedNodes);
                    }

                    patternNodes.Add(node);
                    {
                        MarkerNode markNode = node as MarkerNode;
                        if (markNode != null && markNode.IsMultiMarker)
                        {
                            if (!groups.ContainsKey(markNode.GroupIndex))
                            {
                                int groupIndex = doc.Groups.Add();
                                groups.Add(markNode.GroupIndex, groupIndex);
                                markNode.GroupIndex = groupIndex;
                                doc.Groups.AddToGroup(groupIndex, markNode.RhinoId);
                            }
                            else
                            {
                                int groupIndex = groups[markNode.GroupIndex];
                                markNode.GroupIndex = groupIndex;
                                doc.Groups.AddToGroup(groupIndex, markNode.RhinoId);
                            }
                        }
                    }
                }
            }

            fi.Delete();

            // With conversion, dependant nodes are replaced by base curves. Otherwise every node
            // is evaluated breadth-first, made visible and selected, and an error count is shown
            // only in interactive runs.
            if (importConfig.ConvertToBaseLines)
            {
                ConvertImportedToBaselines(doc, patternNodes, undoPart);
            }
            else
            {
                int errors = NodeRegistry.EvaluateBreadthFirst(patternNodes);

                foreach (PatternNode baseNode in patternNodes)
                {
                    MultiObjectNode multi = baseNode as MultiObjectNode;
                    if (multi != null)
                    {
                        baseNode.SetVisibility(true);

                        foreach (var rhinoID in multi.ObjectIdList)
                            doc.Objects.Select(rhinoID);
                    }
                    else
                    {
                        baseNode.SetVisibility(true);
                        doc.Objects.Select(baseNode.RhinoId);
                    }

                }

                if (errors > 0 && mode == RunMode.Interactive)
                {
                    MessageBox.Show(errors.ToString() + " " + I18n.Tr("entities couldn't be imported"), I18n.Tr("Error importing"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            // The undo record holds the current PartManager, the parts created, and the node ids
            // per part name.
            RegisterUndo(doc, "Selective import", new Tuple<PartManager, List<PatternPart>, Dictionary<string, List<Guid>>>(currentParts, undoPart, undoCurrentDic));

            return Result.Success;
        }

        /// <summary>
        /// Replaces the target's hints with those of the first ChainCurveNode in nodes that shares
        /// its RhinoId; the target is left unchanged if none matches.
        /// </summary>
        private void CopyHints(ChainCurveNode target, List<PatternNode> nodes)
        {
            foreach (PatternNode n in nodes)
            {
                ChainCurveNode chain = n as ChainCurveNode;
                if (chain != null && chain.RhinoId == target.RhinoId)
                {
                    target.Hints.Clear();
                    foreach (var hint in chain.Hints)
                        target.Hints.Add(hint);

                    return;
                }
            }
        }

        /// <summary>
        /// Sorts the nodes breadth-first and walks the dependant nodes from the last entry back to
        /// the first. Nodes that are not dependants are only selected. Each dependant is replaced
        /// by its equivalent base curves in every chosen part it belongs to. Its Rhino objects are
        /// then deleted, which means every id for a multi-object node. Finally the new base curves
        /// are selected.
        /// </summary>
        private void ConvertImportedToBaselines(RhinoDoc doc, List<PatternNode> importedNodes, List<PatternPart> partList)
        {
            PatternUtility.SortBreadthFirst(importedNodes);

            List<DependantNode> convertNodes = new List<DependantNode>();
            foreach (PatternNode node in importedNodes)
            {
                {
                    DependantNode dep = node as DependantNode;
                    if (dep != null)
                        convertNodes.Add(dep);
                    else
                        doc.Objects.Select(node.RhinoId);
                }
            }

            // The meter runs from 0 to the number of dependant nodes and advances one step per
            // converted node.
            Rhino.UI.StatusBar.ShowProgressMeter(0, convertNodes.Count, I18n.Tr("Importing converted base lines..."), true, true);

            List<BaseCurveNode> convertedNodes = new List<BaseCurveNode>();
            
            for (int i = convertNodes.Count - 1; i >= 0; i--)
            {
                List<BaseCurveNode> newBaseCurves = PatternUtility.GetEquivalentBaseCurves(convertNodes[i]);

                foreach (var part in partList)
                {
                    if (convertNodes[i].BelongToPart(part.Name))
                    {
                        foreach (BaseCurveNode baseNode in newBaseCurves)
                            part.AddNode(baseNode);

                        part.RemoveNode(convertNodes[i]);
                    }
                }

                convertedNodes.AddRange(newBaseCurves);

                MultiObjectNode multi = convertNodes[i] as MultiObjectNode;
                if (multi == null)
                {
                    Utility.DeleteRhinoObject(doc, convertNodes[i].RhinoId);
                }
                else
                {
                    foreach (Guid id in multi.ObjectIdList)
                    {
                        Utility.DeleteRhinoObject(doc, id);
                    }
                }

                Rhino.UI.StatusBar.UpdateProgressMeter(1, false);
            }

            foreach (PatternNode baseNode in convertedNodes)
            {
                doc.Objects.Select(baseNode.RhinoId);
            }
            
            Rhino.UI.StatusBar.HideProgressMeter();
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            // The tag is the tuple registered by SafeRun. Undo removes each created part by name.
            // Redo adds each part back after refilling it with the recorded nodes that are still
            // registered.
            Tuple<PartManager, List<PatternPart>, Dictionary<string, List<Guid>>> pair = tag as Tuple<PartManager, List<PatternPart>, Dictionary<string, List<Guid>>>;
            PartManager currentDocParts = pair.Item1;
            List<PatternPart> undoList = pair.Item2;
            Dictionary<string, List<Guid>> dikCurvesUndo = pair.Item3;

            if (isRedo)
            {
                foreach (PatternPart p in undoList)
                {
                    if (dikCurvesUndo.ContainsKey(p.Name))
                    {
                        foreach (Guid id in dikCurvesUndo[p.Name])
                        {
                            // Ids whose nodes are no longer in the registry are skipped.
                            PatternNode node = NodeRegistry.Get(doc, id);
                            if (node != null)
                            {
                                p.AddNode(node);
                            }
                        }
                    }
                    currentDocParts.Add(p);
                }
            }
            else
            {
                foreach (PatternPart p in undoList)
                {
                    currentDocParts.Remove(p.Name);
                }
            }
        }
    }
}
