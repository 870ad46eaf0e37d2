/*
 * Implements two Rhino commands for allowance nodes built over boundary curves. The create command
 * has the user pick a curve while only boundary nodes are selectable and builds an AllowanceNode
 * with the last stored offset. The user then adjusts it through AllowanceDialog or through
 * command-line options, after which the node is evaluated, registered, drawn dashed and left
 * selected. The edit command picks an existing allowance node and records an undo snapshot before
 * any change. It runs the same dialog or the shared RunAsMacro options, restores from that
 * snapshot on cancel, and records a redo snapshot on success.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using IxdeTo;
using FenreRio.UX;
using Eto.Forms;

namespace FenreRio {
    ///    <summary>Command to create allowances.</summary>
    [System.Runtime.InteropServices.Guid("576ab44b-419a-4b86-be41-34f4a8dee86e")]
    public class AllowanceCreateCmd : ExceptionSafeCommand {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command
        /// object.
        /// </summary>
        private static AllowanceCreateCmd _instance;

        public AllowanceCreateCmd() {
           _instance = this;
        }

        public override string EnglishName {
            get { return "J_AllowanceCreate"; }
        }

        public static AllowanceCreateCmd Instance {
            get { return _instance; }
        }

        /// <summary>
        /// Both the create and edit commands point to the same help page under Utility.DocPath.
        /// </summary>
        protected override string CommandContextHelpUrl { get { return Utility.DocPath + @"\Pattern\allowance.html"; } }

        /// <summary>
        /// Settings key under which the last confirmed offset is stored and read back as the
        /// default for the next allowance.
        /// </summary>
        const string OffsetKey = "offset";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode) {
            BoundaryNode inputBoundaryNode = null;
            using (var go = new CustomGetObject(doc, mode)) {
                go.ChangeGeometryFilter(Rhino.DocObjects.ObjectType.Curve);
                go.SetCommandPrompt(I18n.Tr("Please select a boundary"));
                // Every node type except BoundaryNode is locked only while the pick runs; the
                // using block releases the lock before any dialog opens.
                using (var locker = NodeLocker.AllExcept<BoundaryNode>(doc)) {
                    if (go.Get() != GetResult.Object) {
                        return Result.Cancel;   // user cancel selection
                    }
                    var input = go.Obj;
                    // The cast yields null when the picked curve belongs to another node type or
                    // to no registered node, and the check below turns that into Failure.
                    inputBoundaryNode = NodeRegistry.Get(doc, input.Id) as BoundaryNode;
                }
            }
            if (inputBoundaryNode == null) {
                Logger.Error("The selected node is not a boundary");
                return Result.Failure;
            }

            // A boundary that failed to build is rejected before any allowance node exists, so
            // nothing needs deleting on this path.
            if (inputBoundaryNode.HasCreationErrors) {
                RhinoApp.WriteLine(I18n.Tr("The selected boundary is broken. Try to fix it before creating an Allowance over it."));
                return Result.Failure;
            }

            // The node exists before the user confirms anything, so every later cancel or failure
            // path must delete it through DeleteNodeAndReturnFailure. The offset is 5.0 only when
            // no value has been saved yet.
            var node = AllowanceNode.Create(inputBoundaryNode, Settings.GetDouble(OffsetKey, 5.0));
            if (mode == RunMode.Interactive) {
                using (var dialog = new AllowanceDialog(node)) {
                    EtoUtils.ShowSemiModalEto(dialog, doc);
                    if (dialog.DialogResult != DialogResult.Ok) { // user cancel
                        return Utility.DeleteNodeAndReturnFailure(node, doc);
                    }
                }
            } else {
                // Scripted runs read the offset and smooth-corner options from the command line
                // instead of the dialog.
                if (!RunAsMacro(ref node)) {
                    return Utility.DeleteNodeAndReturnFailure(node, doc);
                }
            }

            // The offset is stored before evaluation, so a value the user confirmed is remembered
            // even if evaluation then fails.
            Settings.SetDouble(OffsetKey, node.Offset);

            if (!node.EvaluateNode()) {
                Logger.Error("Could not evaluate allowance node");
                return Utility.DeleteNodeAndReturnFailure(node, doc);
            }
            // Registration happens only after a successful evaluation; a node that fails to
            // evaluate is deleted above instead.
            NodeRegistry.RegisterNode(node);
            SetLineDashed(doc, node.RhinoId);

            // Leaves the new allowance as the only selection so a following command can act on it.
            doc.Objects.UnselectAll();
            doc.Objects.Select(node.RhinoId);
            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Shared by the create and edit commands. It returns false only on cancel, and pressing
        /// Enter is accepted as nothing and confirms the current values. The node is changed in
        /// place; the ref is never reassigned.
        /// </summary>
        internal static bool RunAsMacro(ref AllowanceNode node) {
            using (GetOption go = new GetOption()) {
                OptionDouble offsett = new OptionDouble(node.Offset);
                OptionToggle smoothCornersOption = new OptionToggle(node.SmoothCorners, "No", "Yes");
                go.AddOptionDouble("Offset", ref offsett);
                go.AddOptionToggle("SmoothCorners", ref smoothCornersOption);
                go.AcceptNothing(true);

                // Each option click updates its option object and prompts again; the loop ends on
                // Enter, cancel or any other result.
                while (go.Get() == GetResult.Option) { }
                if (go.Result() == GetResult.Cancel) { return false; }   // user cancel
                // Values are copied to the node only after the prompt ends without cancel, so a
                // cancelled run leaves the node as it was.
                node.Offset = offsett.CurrentValue;
                node.SmoothCorners = smoothCornersOption.CurrentValue;
            }
            return true;
        }

        /// <summary>
        /// Switches the object's linetype source to its own attributes and picks the document
        /// linetype named Hidden, ignoring case, then commits so the change is stored on the
        /// document object.
        /// </summary>
        private void SetLineDashed(RhinoDoc doc, Guid rhinoid) {
            var geom = Utility.FindObject(doc, rhinoid);
            geom.Attributes.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject;
            geom.Attributes.LinetypeIndex = doc.Linetypes.Find("Hidden", true);
            geom.CommitChanges();
        }
    }

    [System.Runtime.InteropServices.Guid("85708175-e108-4b8c-b468-6c467fdb9cfe")]
    public class AllowanceEditCmd : NodeEditCommand {
        private static AllowanceEditCmd _instance;

        public AllowanceEditCmd() {
           _instance = this;
        }

        ///<summary>The only instance of the AllowanceEditCmd command.</summary>
        public static AllowanceEditCmd Instance {
            get { return _instance; }
        }

        public override string EnglishName {
            get { return "J_AllowanceEdit"; }
        }

        protected override string CommandContextHelpUrl { get { return Utility.DocPath + @"\Pattern\allowance.html"; } }

        ///    <summary>Commands to edit allowances.</summary>    
        protected internal override Result Exec(RhinoDoc doc, RunMode mode) {

            AllowanceNode node = null;
            using (CustomGetObject go = new CustomGetObject(doc, mode)) {
                go.ChangeGeometryFilter(Rhino.DocObjects.ObjectType.Curve);
                go.SetCommandPrompt(I18n.Tr("Please select an allowance node"));
                using (var locker = NodeLocker.AllExcept<AllowanceNode>(doc)) {
                    if (go.Get() != GetResult.Object) {
                        return Result.Cancel;   // user cancel selection
                    }
                    var input = go.Obj;
                    node = NodeRegistry.Get(doc, input.Id) as AllowanceNode;
                }
            }

            if (node == null) {
                Logger.Error("The selected node is not an allowance");
                return Result.Failure;
            }

            // The node is shown and its state captured before the dialog edits it, so
            // UndoSnapshot[0] holds the pre-edit values used both for cancel and for EvaluateEdit.
            ShowNode(doc, node);
            FillUndoSnapshot(node);

            if (mode == RunMode.Interactive) {
                using (var dlg = new AllowanceDialog(node)) {
                    // Cancel is taken when the semi-modal display reports false or when the dialog
                    // did not close with Ok; both restore the snapshot and re-evaluate the node.
                    if (!EtoUtils.ShowSemiModalEto(dlg, doc) || dlg.DialogResult != DialogResult.Ok) { // user cancel
                        Utility.RestoreAndEvaluate(UndoSnapshot[0], node, doc);
                        return Result.Cancel;
                    }
                }
            } else {
                if (!AllowanceCreateCmd.RunAsMacro(ref node)) {
                    Utility.RestoreAndEvaluate(UndoSnapshot[0], node, doc);
                    return Result.Cancel;
                }
            }

            Utility.EvaluateEdit(doc, node, UndoSnapshot[0]);

            // The redo snapshot is filled only after the edit has been evaluated, so it captures
            // the final state.
            FillRedoSnapshot(node);
            doc.Views.Redraw();

            return Result.Success;
        }
    }
}
