/*
 * Edits existing notch nodes. The user selects notch objects, and each node that is found is shown
 * and snapshotted for undo. The parameters are then changed either in a dialog (interactive) or
 * through the notch-creation macro prompts (scripted). Every node is finally re-evaluated against
 * its snapshot. UndoSnapshot is filled in the same order as the node list, so index i of
 * UndoSnapshot pairs with nodes[i] both on cancel and in the final loop.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using FenreRio.UX;
using IxdeTo;
using System.Collections.Generic;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("7726d4b7-90a2-40df-adf4-70d2660362b8")]
    public class NotchEditCmd : NodeEditCommand
    {
		private static NotchEditCmd _instance;
		/// <summary>
		/// The constructor stores itself in the static field, so Instance returns the most recently
		/// constructed command object.
		/// </summary>
		public NotchEditCmd()
		{
			_instance = this;
		}
        public static NotchEditCmd Instance => _instance;
        
        public override string EnglishName { get { return "J_NotchEdit"; } }
        public override string LocalName { get { return I18n.Tr("J_NotchEdit"); } }

        protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\notch.html";

        protected internal override Result Exec(Rhino.RhinoDoc doc, RunMode mode)
		{
            List<NotchNode> nodes = new List<NotchNode>();

            using (var go = new CustomGetObject(doc, mode))
            {
                // Selection happens inside this locker scope, which is disposed before any editing
                // starts.
                using (NodeLocker.AllExcept<NotchNode>(doc))
                {
                    go.SetCommandPrompt(I18n.Tr("Please select the notch to edit"));
                    if (go.GetMultiple(1, -1) != GetResult.Object)
                    {
                        return Result.Cancel;
                    }

                    foreach (var obj in go.ObjectList)
                    {
                        // Picked objects with no registered NotchNode are skipped silently; only a
                        // completely empty result is reported below.
                        var notch = NodeRegistry.Get<NotchNode>(doc, obj.Id);
                        if (notch != null)
                        {
                            nodes.Add(notch);
                        }
                    }
                }
            }

            if (nodes.Count == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("Selection doesn't contains any notch"));
                return Result.Cancel;
            }

            foreach (var node in nodes)
            {
                ShowNode(doc, node);
                FillUndoSnapshot(node);
            }

            // This is captured before any editing, so the scripted branch can tell whether the
            // first notch's flip was toggled.
            var oldFlip = nodes[0].Flip;

			if (mode == RunMode.Interactive)
			{
                using (var dlg = nodes.Count > 1 ? new NotchMultiDialog(nodes) : new NotchDialog(nodes[0]))
                {
                    EtoUtils.ShowSemiModalEto(dlg, doc);
                    if (dlg.DialogResult != Eto.Forms.DialogResult.Ok)
                    {
                        // Cancelling restores every node from its snapshot and re-evaluates it, by
                        // the same index pairing.
                        for (int i = 0; i < UndoSnapshot.Count; ++i)
                        {
                            Utility.RestoreAndEvaluate(UndoSnapshot[i], nodes[i], doc);
                        }

                        return Result.Cancel;
                    }
                }
			}
			else
			{
                var firstNotch = nodes[0];
                // macro mode: use first notch only because can't multi-edit
                if (!NotchCreateCmd.RunAsMacro(ref firstNotch, doc))
                {
                    Utility.RestoreAndEvaluate(UndoSnapshot[0], firstNotch, doc);
                    return Result.Cancel;
                }
            }

            bool flip = oldFlip != nodes[0].Flip;

            for (int i=0; i<nodes.Count; ++i)
			{
                if (mode == RunMode.Scripted)
                {
                    nodes[i].Shape = nodes[0].Shape;
                    nodes[i].Width = nodes[0].Width;
                    nodes[i].Height = nodes[0].Height;
                    nodes[i].SmoothRadius = nodes[0].SmoothRadius;

                    // Flip is toggled relative to each node's own state rather than copied. For
                    // example, if the first node goes from false to true, other nodes that were
                    // true and false become false and true.
                    if (i > 0 && flip)
                    {
                        nodes[i].Flip = !nodes[i].Flip;
                    }
                }

                // A redo snapshot is taken only for nodes whose evaluation succeeds.
                if (Utility.EvaluateEdit(doc, nodes[i], UndoSnapshot[i]))
                {
                    FillRedoSnapshot(nodes[i]);
                }
            }
            return Result.Success;
        }
    }
}
