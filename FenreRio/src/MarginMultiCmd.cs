/*
 * Adds a chain of parallel margin nodes to one selected curve. SafeRun picks the curve, builds the
 * first MarginNode on it, and reads offset, line count and flip from stored Settings. The dialog
 * (interactive) or command-line options (scripted) can then change these values. The chosen values
 * are written back to Settings and drive a loop in which each further margin is created from the
 * previous one, so the margins stack outward step by step. A node that fails to evaluate is
 * disconnected instead of registered.
 */
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Runtime.InteropServices;

namespace FenreRio
{
    [Guid("0d6918a1-5094-443e-8745-9581a60cb5fd")]
    public class MarginMultiCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command
        /// object.
        /// </summary>
        static MarginMultiCmd _instance;
        public MarginMultiCmd()
        {
            _instance = this;
        }

        public static MarginMultiCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "J_MarginMulti";

        private const string OffsetValueKey = "offset-value";
        private const string LineCountKey = "line-count";
        private const string FlipKey = "flip";
        protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\marginbase.html#multi";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            //Getting line
            RhinoObject referenceObj = null;
            using (CustomGetObject go = new CustomGetObject(doc, mode))
            {

                go.SetCommandPrompt(I18n.Tr("Please select the curve to add the margins to"));

                GetResult gr = go.Get();
                if (gr != GetResult.Object)
                    return Result.Cancel;
                else if (gr == GetResult.Object)
                    referenceObj = go.Obj;
            }
            // Clears the selection on the picked curve before the margin nodes are built from it.
            referenceObj.Select(false);

            MarginNode referenceMarginNode = MarginNode.Create(NodeRegistry.AcquireNode(doc, referenceObj), 5);

            bool flip = Settings.GetBool(FlipKey, false);
            double offValue = Settings.GetDouble(OffsetValueKey, 5);
            int lineCount = Settings.GetInteger(LineCountKey, 2);


            if (mode == RunMode.Interactive)
            {
                using MarginMultiDialog siblingsDialog = new MarginMultiDialog(referenceMarginNode, offValue, lineCount);
                if (!siblingsDialog.ShowSemiModalEto(doc))
                {
                    // Cancelling the dialog removes the reference node that was created before it
                    // opened.
                    return Utility.DeleteNodeAndReturnFailure(referenceMarginNode, doc);
                }
                offValue = siblingsDialog.OffsetValue;
                lineCount = siblingsDialog.LineCount;
            }
            else if (mode == RunMode.Scripted)
            {
                if (!RunAsMacro(doc, referenceMarginNode, ref offValue, ref lineCount))
                {
                    return Utility.DeleteNodeAndReturnFailure(referenceMarginNode, doc);
                }
            }
            // Both offset points of the reference node take the same value, giving it one constant
            // offset.
            referenceMarginNode.OffsetPoints[0].Offset = offValue;
            referenceMarginNode.OffsetPoints[1].Offset = offValue;

            // Flip is read back from the node because the dialog or RunAsMacro set it there; that
            // value is stored and applied to every margin.
            flip = referenceMarginNode.Flip;

            Settings.SetDouble(OffsetValueKey, offValue);
            Settings.SetInteger(LineCountKey, lineCount);
            Settings.SetBool(FlipKey, flip);

            //Create other margins
            MarginNode prev = referenceMarginNode;
            // Margin 0 is the reference node itself, and each later one is created from the
            // previous margin with offValue. With lineCount 3 the chain is the reference, one
            // built on it, then one built on that. With lineCount zero or less the body never
            // runs.
            for (int i = 0; i < lineCount; i++)
            {
                MarginNode marginNode = i == 0
                    ? referenceMarginNode
                    : MarginNode.Create(prev, offValue);

                prev = marginNode;

                marginNode.Flip = flip;

                if (marginNode.EvaluateNode(""))
                {
                    NodeRegistry.RegisterNode(marginNode);
                }
                else
                {
                    // A node that fails to evaluate is disconnected from its object rather than
                    // registered.
                    marginNode.LostObjectConnection(doc);
                }
            }

            doc.Views.Redraw();
            return Result.Success;
        }

        private bool RunAsMacro(RhinoDoc doc, MarginNode node, ref double offValue, ref int count)
        {
            var doubleOption = new OptionDouble(offValue);
            var intOption = new OptionInteger(count);
            var toggle = new OptionToggle(node.Flip, "no", "yes");

            using GetOption get = new GetOption();
            {
                get.SetCommandPrompt(I18n.Tr("Set the option and press enter when done"));
                get.AddOptionDouble("Offset", ref doubleOption);
                get.AddOptionInteger("LineCount", ref intOption);
                get.AddOptionToggle("Flip", ref toggle);
                get.AcceptNothing();
                
                // Each option click updates its option object and prompts again. The loop ends on
                // Enter (Nothing) or Cancel, and only Cancel aborts.
                do { } while (get.Get() == GetResult.Option);

                if (get.Result() == GetResult.Cancel)
                    return false;
            }

            // Values are copied out only after the loop, so a cancelled run leaves offValue, count
            // and the node's Flip untouched.
            offValue = doubleOption.CurrentValue;
            count = intOption.CurrentValue;
            node.Flip = toggle.CurrentValue;

            return true;
        }
    }
}
