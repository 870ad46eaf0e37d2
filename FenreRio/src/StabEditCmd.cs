/*
 * Edits stabs of either kind. Picking is limited to plain and intersection stabs. A plain stab is
 * edited on its own through the dialog or the shared macro prompts, with undo and redo snapshots
 * around the change and a restore on cancel. When the first picked node is an intersection stab,
 * every intersection stab in the selection is gathered and edited together. Their common radius
 * and offset start from the first one and are written back to each node, which is then
 * re-evaluated and snapshotted.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;


using Eto.Forms;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
    [Guid("43a645bf-6ad4-4a09-b451-a24e1a0a237e")]
    public class StabEditCmd : NodeEditCommand
    {
        static StabEditCmd _instance;
        public StabEditCmd()
        {
            _instance = this;
        }

        public static StabEditCmd Instance => _instance;
        public override string EnglishName => "J_StabEdit";
        protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\stab.html";

        protected internal override Result Exec(RhinoDoc doc,
            RunMode mode)
        {
            DependantNode node = null;

            List<StabIntersectionNode> foundNodes = new List<StabIntersectionNode>();

            PatternNode foundNode = null;

            //Select Stab

            using (var go = new CustomGetObject(doc, mode))
            {
                var typeToExceptNode = new List<Type>()
                {
                    typeof(StabNode),
                    typeof(StabIntersectionNode)
                };

                // All node types except the two stab kinds are locked only while picking.
                using (NodeLocker.AllExceptThese(doc, typeToExceptNode))
                {
                    go.SetCommandPrompt(I18n.Tr("Please select the stab to edit"));

                    if (go.GetMultiple(1, -1) != GetResult.Object)
                    {
                        return Result.Cancel;
                    }

                    // The type of the first selected node decides which editing path runs.
                    foundNode = go.GetNode(true);

                    //If it is an intersection stab, get all the other selected intersection stab
                    //for the parent curves match
                    if (foundNode is StabIntersectionNode)
                    {
                        for (int i = 0; i < go.ObjectCount; i++)
                        {
                            // Entries that are not intersection stabs are skipped.
                            if (go.GetNodeAt(i, true) is StabIntersectionNode isectNode)
                            {
                                foundNodes.Add(isectNode);
                            }
                        }
                    }
                }
            }

            node = foundNode as DependantNode;

            StabNode foundStab = node as StabNode;
            StabIntersectionNode foundIscetStabs = node as StabIntersectionNode;

            // Picking a node that is neither kind of stab ends with Cancel and a message.
            if (node == null || (foundStab == null && foundIscetStabs == null))
            {
                RhinoApp.WriteLine(I18n.Tr("Selected object is not a stab"));
                return Result.Cancel;
            }


            //Normal stab
            if(foundStab != null)
            {
                ShowNode(doc, node);

                // UndoSnapshot[0] is the pre-edit state used by both cancel paths and by
                // EvaluateEdit.
                FillUndoSnapshot(node);

                if (mode == RunMode.Interactive)
                {
                    using (var dlg = new StabDialog(foundStab))
                    {
                        EtoUtils.ShowSemiModalEto(dlg, doc);

                        if (dlg.DialogResult != DialogResult.Ok)
                        {
                            Utility.RestoreAndEvaluate(UndoSnapshot[0], node, doc);

                            return Result.Cancel;
                        }
                    }
                }
                else
                {
                    // The macro prompts write directly into foundStab, so cancelling restores the
                    // snapshot.
                    if(!StabCreateCmd.RunAsMacro(ref foundStab, doc))
                    {
                        Utility.RestoreAndEvaluate(UndoSnapshot[0], node, doc);
                        return Result.Cancel;
                    }
                }

                // evaluate again in case someone forgot!
                if (!Utility.EvaluateEdit(doc, node, UndoSnapshot[0]))
                {
                    return Result.Failure;
                }

                FillRedoSnapshot(node);

                // The selection is cleared on success so the edited stab is not left selected.
                doc.Objects.UnselectAll();
                return Result.Success;
            }
            //I stab isect
            else
            {
                // The starting values come from the first picked intersection stab and are later
                // applied to all of them.
                double radius = foundIscetStabs.Radius;
                double offset = foundIscetStabs.Offset;

                // The macro prompt starts from the enum's default direction, not from the nodes'
                // current direction.
                StabIntersectionNode.OffsetDirection defaultOffsetDir = default(StabIntersectionNode.OffsetDirection);

                for (int i = 0; i < foundNodes.Count; i++)
                {
                    ShowNode(doc, foundIscetStabs);
                    FillUndoSnapshot(foundNodes[i]);
                }

                if (mode == RunMode.Interactive)
                {
                    using (var dlg = new StabIntersectionDialog(foundNodes, doc))
                    {
                        EtoUtils.ShowSemiModalEto(dlg, doc);

                        if (dlg.DialogResult != DialogResult.Ok)
                        {
                            return Result.Cancel;
                        }

                        radius = dlg.Radius;
                        offset = dlg.Offset;
                    }
                }
                //Macro mode
                else if (!StabIntersectionCreateCmd.SetStabIsectRadius(ref radius, ref offset,
                    defaultOffsetDir, foundNodes, doc, mode))
                {
                    doc.Views.Redraw();
                    return Result.Cancel;
                }

                // Radius and offset are set on every gathered node, and each is re-evaluated
                // before its redo snapshot is taken.
                for (int i = 0; i < foundNodes.Count; i++)
                {
                    foundNodes[i].Radius = radius;
                    foundNodes[i].Offset = offset;
                    foundNodes[i].EvaluateNode();
                    FillRedoSnapshot(foundNodes[i]);
                }


                doc.Objects.UnselectAll();
                return Result.Success;
            }
        }

    }
}
