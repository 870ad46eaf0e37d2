/*
 * Edits an existing smoothed-corner node. First the user picks the node while every other node
 * type is locked. Then the current state goes into the undo snapshot. In scripted mode the
 * settings come from command-line options with a live preview. In interactive mode they come from
 * the Eto dialog. The node is evaluated once more against the undo snapshot before the redo
 * snapshot is filled. Cancelling the dialog restores the snapshot. Cancelling the scripted prompt
 * returns before the node's properties are written.
 */
using System.Runtime.InteropServices;
using Eto.Forms;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
    [Guid("67913d63-b51a-42fe-a1bd-2c60d5d79f6e")]
    public class SmoothCornerEditCmd : NodeEditCommand
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command
        /// object.
        /// </summary>
        static SmoothCornerEditCmd _instance;
        public SmoothCornerEditCmd()
        {
            _instance = this;
        }

        public static SmoothCornerEditCmd Instance => _instance;
        public override string EnglishName => "J_SmoothCornerEdit";
        protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\smoothcorner.html";

        protected internal override Result Exec(RhinoDoc doc,
            RunMode mode)
        {
            SmoothCornerNode node = null;

            PatternNode foundNode = null;
            using (var go = new CustomGetObject(doc, mode))
            using (NodeLocker.AllExcept<SmoothCornerNode>(doc))
            {
                go.SetCommandPrompt(I18n.Tr("Please select the smoothed corner to edit"));

                if (go.Get() != GetResult.Object)
                {
                    return Result.Cancel;
                }

                // The picked node is cast afterwards, so picking any other node type ends the
                // command with a message rather than an exception.
                foundNode = go.GetNode(true);

                node = foundNode as SmoothCornerNode;

                if(node == null)
                {
                    RhinoApp.WriteLine(I18n.Tr("Object selected is not a smoothed corner"));
                    return Result.Cancel;            
                }
            }

            ShowNode(doc, node);

            // Taken before any property changes, so UndoSnapshot[0] holds the state that the
            // cancel and failure paths restore.
            FillUndoSnapshot(node);

            using (var conduit = new PreviewConduit(doc))
            {
                if(mode == RunMode.Scripted)
                {

                    // The option values start from the node's current settings, so pressing Enter
                    // straight away rewrites the same values.
                    SmoothCornerNode.Sort currentSort = node.SmoothType;
                    OptionDouble OffsetA = new OptionDouble(node.CurveADistance);
                    OptionDouble OffsetB = new OptionDouble(node.CurveBDistance);

                    using (GetOption go = new GetOption())
                    {
                        go.SetCommandPrompt(I18n.Tr("Set the new smoothing settings"));
                        int FirstOption = go.AddOptionEnumList("SmoothingType", currentSort);
                        if (currentSort == SmoothCornerNode.Sort.Radius)
                        {
                            go.AddOptionDouble("Radius", ref OffsetA);
                        }
                        else
                        {
                            go.AddOptionDouble("FirstCurveDistance", ref OffsetA);
                            go.AddOptionDouble("SecondCurveDistance", ref OffsetB);
                        }

                        go.AcceptNothing(true);

                        // Each option click loops once: it updates the sort, rebuilds the option
                        // list and redraws the preview. Enter or Cancel ends the loop.
                        while (go.Get() == GetResult.Option)
                        {
                            if (go.OptionIndex() == FirstOption)
                            {
                                currentSort = go.GetSelectedEnumValue<SmoothCornerNode.Sort>();
                            }

                            // The option list is rebuilt because its layout depends on the sort.
                            // Radius shows a single value stored in OffsetA, while the other sorts
                            // show both curve distances.
                            if (currentSort == SmoothCornerNode.Sort.Radius)
                            {
                                go.ClearCommandOptions();
                                go.AddOptionEnumList("SmoothingType", currentSort);
                                go.AddOptionDouble("Radius", ref OffsetA);

                            }
                            else
                            {
                                go.ClearCommandOptions();
                                go.AddOptionEnumList("SmoothingType", currentSort);
                                go.AddOptionDouble("FirstCurveDistance", ref OffsetA);
                                go.AddOptionDouble("SecondCurveDistance", ref OffsetB);
                            }

                            // Only the conduit's preview curve is updated here. The node itself is
                            // not modified until the loop ends with Enter.
                            conduit.CurveToDraw = node.CreateGeometry(currentSort, OffsetA.CurrentValue, OffsetB.CurrentValue, "");
                            doc.Views.Redraw();
                        }

                        // Cancelling leaves the node unchanged; pressing Enter applies the last
                        // option values.
                        if (go.Result() == GetResult.Cancel)
                            return Result.Cancel;

                        // In Radius mode OffsetB is not offered, so CurveBDistance is written back
                        // with its unchanged value.
                        node.CurveADistance = OffsetA.CurrentValue;
                        node.CurveBDistance = OffsetB.CurrentValue;
                        node.SmoothType = currentSort;

                        // Saves the accepted values through the creation command, so they
                        // presumably become that command's stored defaults.
                        SmoothCornerCreateCmd.Instance.StoreSettings(node);
                    }
                }

            }

            //Ask the user to input params via the GUI
            if(mode == RunMode.Interactive)
            {
                using (var dlg = new SmoothCornerDialog(node))
                {
                    EtoUtils.ShowSemiModalEto(dlg, doc);

                    if (dlg.DialogResult != DialogResult.Ok)
                    {
                        // A cancelled dialog may already have changed the node, so it is restored
                        // from the first undo snapshot and re-evaluated.
                        Utility.RestoreAndEvaluate(UndoSnapshot[0], node, doc);

                        node.CleanUp();
                        return Result.Cancel;
                    }
                }
            }

            // evaluate again in case someone forgot!
            if (!Utility.EvaluateEdit(doc, node, UndoSnapshot[0]))
            {
                // Failure here leaves the undo snapshot as the reference that EvaluateEdit was
                // given.
                return Result.Failure;
            }

            // The redo snapshot is taken only after a successful evaluation, so it captures the
            // final edited state.
            FillRedoSnapshot(node);

            node.CleanUp();
            doc.Views.Redraw();

            return Result.Success;

        }

    }
}
