/*
 * Manages background image scans through the ImageScanManagerBase acquired for the document. Run
 * interactively, it either switches image visibility, if the ToggleMode option was clicked, or
 * opens the scan management dialog. Run by script, options give an operation, a layer index, an
 * active flag or a visibility mode, and a typed string names an image file to import as a mesh.
 * Every path that reaches the end registers an undo record, and UndoRedo locks the Background
 * image parent layer again after an undo or redo.
 */
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.IO;
using System.Runtime.InteropServices;
using FenreRio.UX;

namespace FenreRio
{
    [Guid("67f5cb6a-ebba-4ade-b7f8-2f234ddca8eb")]
    public class ImportScanCmd : ExceptionSafeCommand
    {
        private static ImportScanCmd m_instance;
        private ImageScanManagerBase m_imageScanManager;

        public ImportScanCmd()
        {
            m_instance = this;
        }

        public static ImportScanCmd Instance { get { return m_instance; } }

        public override string EnglishName { get { return "J_ImportScan"; } }

        protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Utility", "importscan.html");

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // The manager is reacquired on each run and kept in a field for the rest of the run.
            m_imageScanManager = ImageScanManagerBase.AcquireFromDoc<ImageScanManagerMacOS>(doc);
            // Layers are read once, before any prompt; every index given later refers to this
            // list.
            var allImageLayers = m_imageScanManager.GetCurrentImageLayers();

            using (var gs = new Rhino.Input.Custom.GetString())
            {
                gs.AcceptNothing(true);
                var toggleModeOpt = new OptionToggle(false, "Active", "All");
                var toggleModeIdx = gs.AddOptionToggle("ToggleMode", ref toggleModeOpt);

                // Stays null until ToggleMode is clicked, which separates "not chosen" from the
                // false value.
                bool? toggleMode = null;
                if (mode == RunMode.Interactive)
                {
                    var gr = gs.Get();
                    // Prompts repeat until Enter; Cancel aborts, and each pass records whether
                    // ToggleMode was the option clicked.
                    while (gr != Rhino.Input.GetResult.Nothing)
                    {
                        if (gr == Rhino.Input.GetResult.Cancel)
                            return Result.Cancel;

                        if (gs.OptionIndex() == toggleModeIdx)
                            toggleMode = toggleModeOpt.CurrentValue;

                        gr = gs.Get();
                    }

                    if (toggleMode is not null)
                    {
                        // Switching visibility with no image layers fails.
                        if (allImageLayers == null || allImageLayers.Count == 0)
                            return Result.Failure;

                        // Active (false) passes false and All (true) passes true.
                        if (!toggleModeOpt.CurrentValue)
                            m_imageScanManager.ToggleImageVisibility(false);
                        else
                            m_imageScanManager.ToggleImageVisibility(true);

                        return Rhino.Commands.Result.Success;
                    }
                    else
                    {
                        // When no toggle was chosen, the dialog is shown instead.
                        using (var dlg = new ScanManagementDialog(doc))
                        {
                            EtoUtils.ShowSemiModalEto(dlg, doc);
                        }
                    }
                }
                else
                {
                    RhinoApp.WriteLine(I18n.Tr("Open an image to import"));

                    var meshName = "";

                    int? operationIdx = null;
                    int? selectedIdx = null;
                    bool? isMeshActive = null;
                    // The Operation list defaults to Add.
                    var opIndex = gs.AddOptionEnumList("Operation", OperationMode.Add);
                    var selectedIdxOpt = new OptionInteger(0);
                    var selectedIdxIndex = gs.AddOptionInteger("Index", ref selectedIdxOpt);
                    var isActiveOpt = new OptionToggle(false, "No", "Yes");
                    var isActiveIndex = gs.AddOptionToggle("Active", ref isActiveOpt);

                    var gr = gs.Get();
                    while (gr != Rhino.Input.GetResult.Nothing)
                    {
                        if (gr == Rhino.Input.GetResult.Cancel)
                            return Result.Cancel;

                        // Each pass records the value of whichever option was clicked; a typed
                        // string is taken as the image file name.
                        if (gs.OptionIndex() == opIndex)
                            operationIdx = ((int?)gs.Option().CurrentListOptionIndex);
                        else if (gs.OptionIndex() == selectedIdxIndex)
                            selectedIdx = selectedIdxOpt.CurrentValue;
                        else if (gs.OptionIndex() == isActiveIndex)
                            isMeshActive = isActiveOpt.CurrentValue;
                        else if (gs.OptionIndex() == toggleModeIdx)
                            toggleMode = toggleModeOpt.CurrentValue;
                        else if (gr == Rhino.Input.GetResult.String)
                            meshName = gs.StringResult();

                        gr = gs.Get();
                    }

                    // Without a file name, the first matching rule wins: Delete with an Index,
                    // then Active with an Index, then ToggleMode; with none of these the command
                    // fails. For example, Operation=Delete Index=2 deletes the layer at position 2
                    // of the list read at the start.
                    if (string.IsNullOrEmpty(meshName))
                    {
                        if (selectedIdx.HasValue && operationIdx == (int)OperationMode.Delete)
                        {
                            if (!m_imageScanManager.DeleteImageLayer(allImageLayers[selectedIdx.Value].Name))
                                return Result.Failure;
                        }
                        else if (selectedIdx.HasValue && isMeshActive.HasValue)
                            m_imageScanManager.SetMeshActive(allImageLayers[selectedIdx.Value].Name, isMeshActive.Value);
                        else if (toggleMode.HasValue)
                            m_imageScanManager.ToggleImageVisibility(toggleMode.Value);
                        else
                            return Result.Failure;
                    }
                    else
                    {
                        // The image is added as the scan dialog adds it when the user confirms at
                        // once: centred on the origin, with no remapping. As there, the image is
                        // opened first and nothing is done when it can't be.
                        if (!m_imageScanManager.OpenImageFile(meshName, mode, out var bitmap, out meshName))
                            return Result.Cancel;
                        // The bitmap is not used after opening and is disposed at once; meshName
                        // now holds the name returned by OpenImageFile.
                        bitmap.Dispose();
                        // Operation=Replace with an Index passes that layer to be replaced; any
                        // other combination passes null.
                        var layer = m_imageScanManager.CreateOrReplaceLayer(selectedIdx.HasValue && operationIdx == (int)OperationMode.Replace ? allImageLayers[selectedIdx.Value] : null);
                        var mesh = m_imageScanManager.CreateMeshFromImage(meshName, layer, out var material);
                        // Centres the mesh on the origin: a bounding-box centre of (5,3,0) moves
                        // the mesh by (-5,-3,0).
                        mesh.Translate(Plane.WorldXY.Origin - mesh.GetBoundingBox(false).Center);
                        // The layer gets remapping data with a zero vector.
                        m_imageScanManager.ImageScanRemappings.Add(layer, new ImageScanRemappingData(new Vector3d()));
                        m_imageScanManager.FinalizeAndAddMeshImage(layer, material, mesh);
                    }

                    doc.Views.Redraw();
                }
            }

            // The Background image layer index, -1 if the path isn't found, is passed as the undo
            // record's tag.
            var scanParentLayerIdx = Utility.FindLayerByFullPath(doc, "Background image");
            RegisterUndo(doc, "ImportScan Undo", scanParentLayerIdx);

            doc.Views.ActiveView.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Returns a new child layer under the parent, named from the next progressive number; when
        /// replaceCurrent is set, it first removes the highest-numbered child and reuses that
        /// number.
        /// </summary>
        private static Layer FindOrAddChildLayer(RhinoDoc doc, bool replaceCurrent, int parentLayerIdx)
        {
            var parent = doc.Layers[parentLayerIdx];

            var progressive = -1;
            Layer current = null;
            var children = parent.GetChildren();
            if (children != null)
            {
                foreach (var child in children)
                {
                    // The child with the highest progressive parsed from its name becomes current.
                    // With no children, progressive stays -1 and the new name uses 0.
                    var childProgressive = IxdeTo.Utility.GetProgressiveFromString(child.Name);
                    if (childProgressive > progressive)
                    {
                        progressive = childProgressive;
                        current = child;
                    }
                }
            }

            var layerName = IxdeTo.Utility.GetProgressiveString(progressive + 1);

            // The current child must be unlocked and committed before Purge. Example: with
            // children numbered 0, 1 and 2, the new layer takes 3, or takes 2 again when
            // replacing.
            if (replaceCurrent && (current != null))
            {
                current.IsLocked = false;
                current.SetPersistentLocking(false);
                IxdeTo.Utility.CommitLayerChanges(current);
                doc.Layers.Purge(current.LayerIndex, quiet: true);
                layerName = IxdeTo.Utility.GetProgressiveString(progressive);
            }

            var newLayer = new Layer()
            {
                Name = layerName,
                ParentLayerId = doc.Layers[parentLayerIdx].Id,
            };
            var newLayerIdx = doc.Layers.Add(newLayer);
            return doc.Layers[newLayerIdx];
        }

        /// <summary>
        /// The tag and isRedo are not used; the parent layer is looked up again by path and locked,
        /// persistently, after both undo and redo.
        /// </summary>
        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            var parentLayerIdx = Utility.FindLayerByFullPath(doc, "Background image");
            // When the layer no longer exists, nothing is done.
            if (parentLayerIdx != -1)
            {
                var scanParentLayer = doc.Layers[parentLayerIdx];
                scanParentLayer.IsLocked = true;
                scanParentLayer.SetPersistentLocking(true);
                Utility.CommitLayerChanges(scanParentLayer);
            }
        }
    }
}
