/*
 * Builds a chain curve through the legacy constrained-chain command, with smooths added
 * automatically, then passes that chain to the simple-cut command by running it as a script. The
 * chain is cleaned up, evaluated and registered before the script runs. If evaluation or the
 * scripted command fails, the chain node is deleted and the command reports failure.
 */
using IxdeTo;
using Rhino;
using Rhino.Commands;

namespace FenreRio
{
    [CommandStyle(Style.ScriptRunner)]
    public class SimpleCutConstrainedCreateCmd : ExceptionSafeCommand
    {
        public static SimpleCutConstrainedCreateCmd Instance { get { return s_instance; } }
        static SimpleCutConstrainedCreateCmd s_instance;

        public SimpleCutConstrainedCreateCmd()
        {
            // Each construction overwrites the shared instance that other commands reach through
            // Instance.
            s_instance = this;
        }

        protected override string CommandContextHelpUrl { get { return Utility.DocPath + @"\Pattern\chain.html#simple_cut_constrained"; } }

        public override string EnglishName { get { return "J_SimpleCutConstrainedCreate"; } }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            ChainCurveNode chainNode = ConstrainedChainCreateLegacyCmd.Instance.CreateChain(doc, mode,
                ConstrainedChainCreateLegacyCmd.AutomaticUpnodesMode.AddSmoothes);
            if (chainNode == null)
                return Result.Failure;
            chainNode.CleanUp();
            if (!chainNode.EvaluateNode())
                return Utility.DeleteNodeAndReturnFailure(chainNode, doc);

            NodeRegistry.RegisterNode(chainNode, false);
            doc.Views.Redraw();
            // In the interactive form the chain is passed through the _SelID option, and _Enter
            // ends the selection.
            string command = "_" + SimpleCutCreateCmd.Instance.EnglishName + " _SelID " + chainNode.RhinoId + " _Enter";
            // A leading dash runs the delegated command in its scripted form, matching how this
            // command itself was run; that form reads the curve id as text with a Param= value
            // (not used by a cut without constraints).
            if (mode == RunMode.Scripted)
                command = "-_" + SimpleCutCreateCmd.Instance.EnglishName + " " + chainNode.RhinoId + " Param=0 _Enter";
            if (!RhinoApp.RunScript(command, false))
            {
                // The Rhino object is deleted as well as the node, because the chain was already
                // registered and drawn.
                Utility.DeleteRhinoObject(doc, chainNode.RhinoId);
                return Utility.DeleteNodeAndReturnFailure(chainNode, doc);
            }

            return Result.Success;
        }
    }
}
