/*
 * Adds margins to curves and edits them. MarginBothSidesCmd builds one margin on each side of
 * every picked curve with a shared offset and previews both sides while the offset is typed.
 * MarginCreateCmd builds a single margin, or handles two or more preselected curves together.
 * MarginEditCmd changes existing margins between undo and redo snapshots. Each command works on
 * MarginNode objects that the dialog or command-line prompt edits before they are evaluated and
 * registered. The last offset and flip are saved in Settings. On Cancel, provisional nodes are
 * deleted, or edited nodes are restored from their snapshots.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo;

namespace FenreRio
{
    #region MarginBothSidesCmd

    /// <summary>
    /// Command that puts a margin on both sides of each selected curve, with one offset shared by
    /// all of them.
    /// </summary>
    [System.Runtime.InteropServices.Guid("45477337-e5ba-4851-8ed8-f579cda89f71")]
    public class MarginBothSidesCmd : ExceptionSafeCommand
    {
        private static MarginBothSidesCmd _instance;

        public static MarginBothSidesCmd Instance => _instance;

        public MarginBothSidesCmd() => _instance = this;

        public override string EnglishName => "J_MarginBothSides";

        protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\marginbase.html#both_sides";

        /// <summary>
        /// This key string is the same one MarginCreateCmd uses for its saved offset.
        /// </summary>
        private const string OffsetValueKey = "offset-value";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {   
            // Get selected cuve
            List<CurveObject> curveList = new List<CurveObject>();
            using (var go = new CustomGetObject(doc, mode))
            {
                // set up the prompts and behavior
                go.SetCommandPrompt(I18n.Tr("Please select the curve to add the margin to"));

                // get object from user
                GetResult res = go.GetMultiple(1, -1);
                if (res != GetResult.Object) return Result.Cancel;
                if (res == GetResult.Object)
                {
                    curveList.AddRange(go.ObjectList);
                }
            }

            if (curveList.Count == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("Selected line is not a curve"));
                return Result.Cancel;
            }

            // Deselect curve
            foreach (CurveObject obj in curveList) obj.Select(false);

            // Get last value
            double currentOffset = Settings.GetDouble(OffsetValueKey, 5);

            // childList and marginList run in parallel: index i holds a curve's node and the
            // first-side margin built on it. The final loop relies on that pairing.
            List<PatternNode> childList = new List<PatternNode>();
            List<MarginNode> marginList = new List<MarginNode>();
            foreach (CurveObject curveObj in curveList)
            {
                PatternNode child = NodeRegistry.AcquireNode(doc, curveObj);
                childList.Add(child);
                // Only the first side is made now. The dialog or prompt edits these nodes, and the
                // flipped side is built only after the user confirms.
                marginList.Add(MarginNode.Create(child, currentOffset));
            }

            // Interactive -> GUI
            if (mode == RunMode.Interactive)
            {
                using var dialog = new UX.MarginBothSidesDialog(marginList, currentOffset, doc);
                // Delete nodes on Cancel
                if (!EtoUtils.ShowSemiModalEto(dialog, doc))
                {
                    // On Cancel, every provisional margin is deleted and the command reports
                    // Failure.
                    foreach (MarginNode marginNode in marginList) Utility.DeleteNodeAndReturnFailure(marginNode, doc);
                    return Result.Failure;
                }

                // The dialog's offset replaces the saved one, so it is both stored and used for
                // the flipped sides.
                currentOffset = dialog.Offset;
            }

            // Scripted -> Via command line
            else if (!RunAsMacro(marginList, ref currentOffset, doc, mode))
            {
                foreach (MarginNode marginNode in marginList) Utility.DeleteNodeAndReturnFailure(marginNode, doc);
                return Result.Failure;
            }
            // The offset is stored before evaluation, so it is remembered even if a margin then
            // fails.
            Settings.SetDouble(OffsetValueKey, currentOffset);

            for (int i = 0; i < marginList.Count; i++)
            {
                MarginNode firstSide = marginList[i];
                PatternNode curveNode = childList[i];
                // If the first side fails to evaluate, nothing is registered for that curve and no
                // flipped side is made.
                if (firstSide.EvaluateNode())
                {
                    NodeRegistry.RegisterNode(firstSide);

                    // The second side is a new node on the same curve with Flip set and the
                    // confirmed offset. If it fails to evaluate, it gets LostObjectConnection
                    // instead of being registered.
                    MarginNode otherSide = MarginNode.Create(curveNode, currentOffset);
                    otherSide.Flip = true;
                    if (otherSide.EvaluateNode()) NodeRegistry.RegisterNode(otherSide);
                    else otherSide.LostObjectConnection(doc);

                }
            }

            return Result.Success;
        }

        /// <summary>
        /// Builds two preview curves per node, one for the normal side and one for the flipped
        /// side, so n nodes give 2n curves. It writes off into the first two offset points of each
        /// node, so each node needs at least two, and it leaves every node holding that offset with
        /// Flip false. For example, off = 5 leaves both points of every node at 5.
        /// </summary>
        internal static List<Curve> MarginPreview(RhinoDoc doc, List<MarginNode> marginNodes, double off)
        {
            List<Curve> preview = new List<Curve>();
            foreach (MarginNode marginNode in marginNodes)
            {
                marginNode.OffsetPoints[0].Offset = off;
                marginNode.OffsetPoints[1].Offset = off;
                preview.Add(marginNode.CreateGeometry(marginNode.GetParentGeometry()));

                marginNode.Flip = true;
                marginNode.OffsetPoints[0].Offset = off;
                marginNode.OffsetPoints[1].Offset = off;
                preview.Add(marginNode.CreateGeometry(marginNode.GetParentGeometry()));
                marginNode.Flip = false;
            }

            return preview;
        }

        /// <summary>
        /// Command-line loop for the offset. res starts as Option, so the preview is drawn once
        /// before the first prompt, and each option change redraws it with the new offset. Cancel
        /// returns false. Any other result, such as Enter, ends the loop and returns true, with the
        /// last offset passed back through ref.
        /// </summary>
        internal static bool RunAsMacro(List<MarginNode> marginOut, ref double offset, RhinoDoc doc, RunMode mode)
        {
            OptionDouble startOffset = new OptionDouble(offset);
            using (var conduit = new IxdeTo.PreviewConduit(doc))
            using (var go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Set the offset and press enter when done"));
                go.AcceptNothing(true);

                go.AddOptionDouble("Offset", ref startOffset);

                // get user selection
                GetResult res = GetResult.Option;
                while (res == GetResult.Option)
                {
                    offset = startOffset.CurrentValue;
                    conduit.CurveList = MarginPreview(doc, marginOut, offset);
                    doc.Views.Redraw();
                    res = go.Get();
                }

                if (res == GetResult.Cancel) return false;
            }

            return true;
        }
    }

    #endregion

    #region MarginCreateCmd
    /// <summary>
    /// Command that makes one margin on a picked curve, or passes the work to GetMultipleMargin
    /// when two or more curves are already selected.
    /// </summary>
    [System.Runtime.InteropServices.Guid("282b81b3-f968-44d9-ba3f-497289f02d8e")]
    public class MarginCreateCmd : ExceptionSafeCommand
    {
        private static MarginCreateCmd _instance;

        public static MarginCreateCmd Instance => _instance;

        public MarginCreateCmd() => _instance = this;

        public override string EnglishName => "J_MarginCreate";

        protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\marginbase.html";

        private const string OffsetValueKey = "offset-value";
        /// <summary>
        /// Settings key for the last flip choice, shared with the multi-curve path.
        /// </summary>
        private const string FlipKey = "flip";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            Result multiple = GetMultipleMargin(doc, mode);
            // Result.Nothing means fewer than two curves were preselected. Any other result means
            // the multi-curve path has already run, and its result is final.
            if (multiple != Result.Nothing) return multiple;

            CurveObject curveObj = null;
            using (var go = new CustomGetObject(doc, mode))
            {
                // set up the prompts and behavior
                go.SetCommandPrompt(I18n.Tr("Please select the curve to add the margin to"));

                // get object from user
                if (go.Get() != GetResult.Object) return Result.Cancel;
                curveObj = go.Obj as CurveObject;
            }

            // The picked object was not a CurveObject.
            if (curveObj == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Selected line is not a curve"));
                return Result.Cancel;
            }

            // A new margin starts from the last saved offset and flip, which default to 5 and no
            // flip.
            MarginNode marginNode = MarginNode.Create(
                NodeRegistry.AcquireNode(doc, curveObj), 
                Settings.GetDouble(OffsetValueKey, 5));
            marginNode.Flip = Settings.GetBool(FlipKey, false);

            if (mode == RunMode.Interactive)
            {
                using var dialog = new UX.MarginDialog(marginNode, true);

                // Cancel deletes the provisional node, and its Failure result becomes the
                // command's result.
                if (!EtoUtils.ShowSemiModalEto(dialog, doc)) return Utility.DeleteNodeAndReturnFailure(marginNode, doc);
            }
            else if (!RunAsMacro(ref marginNode)) return Utility.DeleteNodeAndReturnFailure(marginNode, doc);

            // Defaults are saved only when the node has offset points, and only the first point's
            // offset is stored.
            if (marginNode.OffsetPoints.Count > 0)
            {
                Settings.SetDouble(OffsetValueKey, marginNode.OffsetPoints[0].Offset);
                Settings.SetBool(FlipKey, marginNode.Flip);
            }

            // On success the new margin becomes the only selected object; if evaluation fails, the
            // node is deleted.
            if (marginNode.EvaluateNode())
            {
                NodeRegistry.RegisterNode(marginNode);

                doc.Objects.UnselectAll();
                doc.Objects.Select(marginNode.RhinoId);
                doc.Views.Redraw();
                return Result.Success;
            }

            return Utility.DeleteNodeAndReturnFailure(marginNode, doc);
        }

        /// <summary>
        /// Handles two or more preselected curves together in one MultiCurveMarginDialog. Non-curve
        /// objects in the selection are ignored. With fewer than two curves, it returns Nothing and
        /// changes nothing.
        /// </summary>
        internal Result GetMultipleMargin(RhinoDoc doc, RunMode mode)
        {
            IEnumerable<RhinoObject> selected = doc.Objects.GetSelectedObjects(false, false);
            List<RhinoObject> refObj = new List<RhinoObject>();
            foreach (RhinoObject obj in selected)
            {
                if(obj.ObjectType == ObjectType.Curve)
                {
                    refObj.Add(obj);
                }
            }

            if (refObj.Count < 2) return Result.Nothing;

            // The selection is cleared before the dialog opens. The new margins are selected at
            // the end instead.
            doc.Objects.UnselectAll();

            List<MarginNode> nodes = new List<MarginNode>();
            double val = Settings.GetDouble(OffsetValueKey, 5);
            foreach (RhinoObject obj in refObj)
            {
                MarginNode marginNode = MarginNode.Create(
                    NodeRegistry.AcquireNode(doc, obj),
                    val);
                nodes.Add(marginNode);
            }
            
            using (var dialog = new UX.MultiCurveMarginDialog(doc, nodes, val))
            {
                // The return value is not used; DialogResult decides between commit and discard.
                EtoUtils.ShowSemiModalEto(dialog, doc);
                // Nodes made before a cancelled dialog are deleted on this path.
                if (dialog.DialogResult != Eto.Forms.DialogResult.Ok)
                {
                    foreach (MarginNode marginNode in nodes) Utility.DeleteNodeAndReturnFailure(marginNode, doc);
                    return Result.Failure;
                }
            }

            // Only the first node's offset and flip are saved as the defaults for next time.
            Settings.SetDouble(OffsetValueKey, nodes[0].OffsetPoints[0].Offset);
            Settings.SetBool(FlipKey, nodes[0].Flip);
            foreach (MarginNode node in nodes)
            {
                // Nodes that fail to evaluate stay unregistered, yet the command still reports
                // Success and tries to select them below.
                if (node.EvaluateNode()) NodeRegistry.RegisterNode(node);
            }

            doc.Objects.UnselectAll();
            foreach (MarginNode node in nodes)
            {
                doc.Objects.Select(node.RhinoId);
            }
            doc.Views.Redraw();
            return Result.Success;

        }

        /// <summary>
        /// Prompts for offset and flip, starting from the node's first offset point and its current
        /// flip, and repeats while options are clicked. On acceptance the offset is written to
        /// every offset point, so a node whose points had different offsets ends with one value.
        /// The node must have at least one offset point.
        /// </summary>
        internal static bool RunAsMacro(ref MarginNode node)
        {
            OptionDouble offset = new OptionDouble(node.OffsetPoints[0].Offset);
            OptionToggle flip = new OptionToggle(node.Flip, "No", "Yes");

            using (var go = new GetOption())
            {
                go.AddOptionDouble("Offset", ref offset);
                go.AddOptionToggle("Flip", ref flip);
                go.AcceptNothing(true);

                // get the selection from the user
                while (go.Get() == GetResult.Option) { }

                // Cancel returns before anything is written, so the node keeps its previous
                // values.
                if (go.Result() == GetResult.Cancel) return false;
            }

            foreach (MarginNode.OffsetPoint offPt in node.OffsetPoints)
            {
                offPt.Offset = offset.CurrentValue;
            }

            node.Flip = flip.CurrentValue;

            return true;
        }
    }

    #endregion

    #region MarginEditCmd

    /// <summary>
    /// Command that edits existing margins. Each node is captured in an undo snapshot before the
    /// edit and a redo snapshot after it, and Cancel restores the undo snapshot.
    /// </summary>
    [System.Runtime.InteropServices.Guid("adf78991-a42c-4742-b9a0-e4c6a807b9ac")]
    public class MarginEditCmd : NodeEditCommand
    {
        private static MarginEditCmd _instance;
        public static MarginEditCmd Instance => _instance;

        public MarginEditCmd() => _instance = this;

        public override string EnglishName => "J_MarginEdit";

        protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\marginbase.html";

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            List<MarginNode> selectedNodes = new List<MarginNode>();

            // Selection runs inside the NodeLocker.AllExcept<MarginNode> scope. That scope is
            // disposed before any dialog opens.
            using (var go = new CustomGetObject(doc, mode))
            using (NodeLocker.AllExcept<MarginNode>(doc))
            {
                // set up the prompts and behavior
                go.SetCommandPrompt(I18n.Tr("Please select the margin to edit"));

                // get user selection
                if (go.GetMultiple(0, -1) != GetResult.Object) return Result.Cancel;
                // Picked objects whose node is not a MarginNode are dropped.
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    if (go.GetNodeAt(i) is MarginNode node) selectedNodes.Add(node);
                }
            }

            if (selectedNodes.Count == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("Selected object is not a margin"));
                return Result.Cancel;
            }
            
            // Set grips
            foreach (MarginNode marginNode in selectedNodes)
            {
                // Snapshots are filled in the same order as selectedNodes, so UndoSnapshot[i]
                // belongs to selectedNodes[i]. The restore and commit loops below rely on that
                // order.
                Utility.FindObject(doc, marginNode.RhinoId).EnableCustomGrips(null);

                ShowNode(doc, marginNode);
                FillUndoSnapshot(marginNode);
            }

            // Interactive -> GUI
            if (mode == RunMode.Interactive)
            {
                if (selectedNodes.Count == 1)
                {
                    using var dialog = new UX.MarginDialog(selectedNodes[0], false);
                    // Restore on Cancel
                    if (!EtoUtils.ShowSemiModalEto(dialog, doc))
                    {
                        Utility.RestoreAndEvaluate(UndoSnapshot[0], selectedNodes[0], doc);

                        return Result.Cancel;
                    }
                }
                else
                {
                    // The shared dialog starts from the first node's first offset.
                    using var dialog = new UX.MultiCurveMarginDialog(doc, selectedNodes, selectedNodes[0].OffsetPoints[0].Offset);
                    EtoUtils.ShowSemiModalEto(dialog, doc);
                    // Restore on Cancel
                    if (dialog.DialogResult != Eto.Forms.DialogResult.Ok) 
                    {
                        // Cancel puts every selected margin back to its pre-edit snapshot and
                        // evaluates it again.
                        for (int i = 0; i < UndoSnapshot.Count; i++)
                        {
                            Utility.RestoreAndEvaluate(UndoSnapshot[i], selectedNodes[i], doc);
                        }

                        return Result.Cancel;
                    }
                }
            }
            // Scripted -> Via command line
            else
            {
                // Scripted mode edits only the first selected margin. The others are still
                // evaluated below with their unchanged values.
                MarginNode margin = selectedNodes[0];
                if (!MarginCreateCmd.RunAsMacro(ref margin))
                {
                    Utility.RestoreAndEvaluate(UndoSnapshot[0], selectedNodes[0], doc);
                    return Result.Cancel;
                }
            }

            for (int i = 0; i < selectedNodes.Count; i++)
            {
                // EvaluateEdit gets the node's pre-edit snapshot. After it, the redo snapshot
                // records the edited state.
                Utility.EvaluateEdit(doc, selectedNodes[i], UndoSnapshot[i]);
                FillRedoSnapshot(selectedNodes[i]);
            }

            doc.Views.Redraw();
            return Result.Success;
        }
    }

    #endregion
}
