/*
 * Edits an existing construction line node. It picks the line while other node types are held
 * locked and records an undo snapshot. The node is then changed through ConstructionDialog, or in
 * scripted mode through ConstructionLineCreateCmd.RunAsMacro using the node's parent.
 * Utility.EvaluateEdit judges the result against the snapshot, and a redo snapshot is taken only
 * when it succeeds.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo;
using FenreRio.UX;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("b97759c6-1b01-4699-b4e2-d5069ed32489")]
    public class ConstructionLineEditCmd : NodeEditCommand
    {
        static ConstructionLineEditCmd _instance;
        public ConstructionLineEditCmd()
        {
            _instance = this;
        }
        public static ConstructionLineEditCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_ConstructionLineEdit"; }
        }

        protected override string CommandContextHelpUrl
        {
            get { return (Utility.DocPath + "\\Pattern\\constructionline.html"); }
        }

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            CurveObject lineObj;
            // Let the user pick the line to use as a guide.
            ConstructionLineNode node;
            using (CustomGetObject gs = new CustomGetObject(doc, mode))
            using (NodeLocker hold = NodeLocker.AllExcept<ConstructionLineNode>(doc))
            {
                gs.SetCommandPrompt(I18n.Tr("Please select the construction line to edit"));
                if (gs.Get() != GetResult.Object) return Result.Cancel;
                // Both the picked curve object and its node are kept; the curve object is needed
                // to deselect it before the dialog opens.
                lineObj = gs.Obj as CurveObject;
                node = gs.GetNode(true) as ConstructionLineNode;
            }

            if (lineObj == null) return Result.Cancel;
            if (node == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Selected object is not a construction line"));
                return Result.Cancel;
            }

            ShowNode(doc, node);
            FillUndoSnapshot(node);

            if (mode == RunMode.Interactive)
            {
                lineObj.Select(false);
                using (ConstructionDialog dialog = new ConstructionDialog(doc, node))
                {
                    if(!EtoUtils.ShowSemiModalEto(dialog, doc, null))
                    {
                        // A cancelled dialog rolls the node back to the snapshot and re-evaluates
                        // it.
                        Utility.RestoreAndEvaluate(UndoSnapshot[0], node, doc);
                        return Result.Cancel;
                    }
                }
            }
            else
            {
                // First get the node this line depends from
                PatternNode parent = NodeRegistry.Get(doc, node.GetParentObject(doc).Id);
                // Proceed from there.
                if (!ConstructionLineCreateCmd.RunAsMacro(doc, parent, ref node))
                {
                    // A cancelled scripted prompt rolls back the same way; fields RunAsMacro
                    // changed before the cancel are undone by the restore.
                    Utility.RestoreAndEvaluate(UndoSnapshot[0], node, doc);
                    return Result.Cancel;
                }
            }

            // EvaluateEdit receives the pre-edit snapshot; on failure no redo snapshot is taken.
            if (!Utility.EvaluateEdit(doc, node, UndoSnapshot[0]))
            {
                return Result.Failure;
            }

            FillRedoSnapshot(node);

            return Result.Success;
        }
    }
}
