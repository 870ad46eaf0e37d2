/*
 * Creates a decoration that follows a new constrained chain. The user picks one or more patterns,
 * and ConstrainedChainCreateLegacyCmd.CreateChain builds the chain in Ask mode for automatic
 * up-nodes. The chain is cleaned up, evaluated and registered before the decoration is built from
 * it. The decoration's kind is read from Settings, with Distance as default, and creation goes
 * through DecorationCreateCmd.DecorationCreation. If creation or evaluation fails, the chain's
 * Rhino object and the decoration node are both deleted.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo;
using FenreRio.UX;

namespace FenreRio
{
    [CommandStyle(Style.ScriptRunner)]
    [System.Runtime.InteropServices.Guid("9c0dcad8-a37a-438d-989c-7fdec01cd6ab")]
    public class DecorationConstrainedCreateCmd : ExceptionSafeCommand
    {
        static DecorationConstrainedCreateCmd _instance;
        public DecorationConstrainedCreateCmd()
        {
            _instance = this;
        }
        public static DecorationConstrainedCreateCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_DecorationConstrainedCreate"; }
        }

        protected override string CommandContextHelpUrl
        {
            get { return (Utility.DocPath + "\\Pattern\\decoration.html#deco_constrain"); }
        }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            List<Guid> patternIds = new List<Guid>();
            using (CustomGetObject gd = new CustomGetObject(doc, mode))
            {
                gd.SetCommandPrompt(I18n.Tr("Please select the Patterns for the decoration"));
                // Minimum 1 and maximum 0 mean at least one pattern and no upper limit.
                GetResult res = gd.GetMultiple(1, 0);
                if (res != GetResult.Object) return Result.Cancel;
                if (res == GetResult.Object)
                    for (int i = 0; i < gd.ObjectCount; i++)
                        patternIds.Add(gd.ObjectAt(i).ObjectId);
            }

            // We've picked our patterns. Now the constrained chain is created
            // through the legacy constrained chain command.
            ConstrainedChainNode chainNode = ConstrainedChainCreateLegacyCmd.Instance.
                CreateChain(doc, mode, ConstrainedChainCreateLegacyCmd.AutomaticUpnodesMode.Ask);


            if (chainNode == null)
                return Result.Failure;

            // The chain is cleaned up before its first evaluation.
            chainNode.CleanUp();
            // Calculate it, just in case.
            if (!chainNode.EvaluateNode(""))
            {
                // Delete the previous node.
                return Utility.DeleteNodeAndReturnFailure(chainNode, doc);
            }

            // The chain is registered and the views redrawn before the decoration prompts run.
            NodeRegistry.RegisterNode(chainNode, true);
            doc.Views.Redraw();

            // Now we make the decoration.
            DecorationNode node = DecorationNode.Create(
                chainNode,
                Settings.GetEnumValue("kind", MultiObjectNode.Sort.Distance),
                patternIds);
            // Because of ||, the decoration is only evaluated when DecorationCreation returned
            // Success.
            if (DecorationCreateCmd.DecorationCreation(node, Settings, doc, mode) != Result.Success
                ||
                !node.EvaluateNode(""))
            {
                // Delete the previous node.
                Utility.DeleteRhinoObject(doc, chainNode.RhinoId);
                // The chain is removed by its Rhino object, while the decoration goes through
                // DeleteNodeAndReturnFailure, whose result becomes the command result.
                return Utility.DeleteNodeAndReturnFailure(node, doc);
            }

            // So the cutter is under it.
            NodeRegistry.RegisterNode(node, true);
            // Runs after the decoration is registered.
            Utility.BringToFront(doc, chainNode);
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
