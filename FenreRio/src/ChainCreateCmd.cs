/*
 * Builds a new chain interactively. An empty chain node is created, other chains are locked, and a
 * preview conduit draws the chain while the user adds or removes items. Cancelling deletes the
 * node; otherwise it is cleaned up and evaluated, then registered, brought to front and selected,
 * or deleted if evaluation fails.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("96aeeef5-2032-4b3f-9f0c-77c8df3f72dc")]
    [CommandStyle(Style.ScriptRunner)]
    public class ChainCreateCmd : ExceptionSafeCommand
    {
        private static ChainCreateCmd _instance;
        public ChainCreateCmd()
        {
            _instance = this;
        }
        public static ChainCreateCmd Instance => _instance;

        public override string EnglishName => "J_ChainCreate";
        protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\chain.html";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            ChainCurveNode node = ChainCurveNode.Create(doc);
            // Disposed in the finally block together with the conduit, so the lock and the preview
            // end on every path, the cancel return included.
            NodeLocker locker = NodeLocker.LockChains(doc);

            PreviewConduit previewConduit = new(doc) { CurveThickness = 3 };
            RegisterConduit(previewConduit);

            try
            {
                using (CustomGetObject go = new CustomGetObject(doc, mode))
                {
                    go.SetCommandPrompt(I18n.Tr("Please select the item to add/remove to the chain"));
                    // Only Cancel aborts; any other result goes on to cleanup and evaluation.
                    if (go.GetChainHints(node, previewConduit) == GetResult.Cancel)
                    {
                        previewConduit.Enabled = false;
                        return Utility.DeleteNodeAndReturnFailure(node, doc);
                    }
                }
            }
            finally
            {
                locker.Dispose();
                previewConduit.Dispose();
            }

            // Runs once after the selection, before the first evaluation.
            node.CleanUp();

            if (node.EvaluateNode())
            {
                NodeRegistry.RegisterNode(node);
                Utility.BringToFront(doc, node);
                // select the line
                doc.Objects.Select(node.RhinoId);
                doc.Views.Redraw();
                return Result.Success;
            }

            // A failed evaluation removes the node the same way as a cancel.
            return Utility.DeleteNodeAndReturnFailure(node, doc);
        }
    }
}
