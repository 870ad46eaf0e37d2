/*
 * Creates a constrained chain through the legacy chain command, then hands it to the multi-marker
 * command by script. The chain is cleaned up, evaluated and registered first, because the script
 * selects it by its Rhino id. If the script fails, both the chain object and its node are removed.
 */
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace FenreRio
{
    [CommandStyle(Style.ScriptRunner)]
    public class MarkerConstrainedCreateCmd : ExceptionSafeCommand
    {
        static MarkerConstrainedCreateCmd _instance;

        public MarkerConstrainedCreateCmd()
        {
            _instance = this;
        }


        public MarkerConstrainedCreateCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "J_MarkerConstrainedCreate";

        protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\markerbase#constrained.html";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            ConstrainedChainNode chain = ConstrainedChainCreateLegacyCmd.Instance.CreateChain(doc, mode, ConstrainedChainCreateLegacyCmd.AutomaticUpnodesMode.AddSmoothes);

            // A null chain is treated as a cancel; nothing has been registered at this point.
            if (chain == null)
                return Result.Cancel;

            chain.CleanUp();

            //Evaluate chain before invoking the marker command
            if (!chain.EvaluateNode(""))
            {
                return Utility.DeleteNodeAndReturnFailure(chain, doc);
            }
            NodeRegistry.RegisterNode(chain);

            doc.Views.Redraw();

            //Invoke marker cmd
            string script = "_" + MarkerMultiCmd.Instance.EnglishName + " _SelID " + chain.RhinoId + " _Enter";
            // The leading dash runs the marker command in its command-line form, so a scripted run
            // shows no dialog.
            if(mode == RunMode.Scripted)
            {
                script = "-" + script;
            }


            if (!RhinoApp.RunScript(script, false))
            {
                // The chain is already registered by now, so its Rhino object is deleted as well
                // as its node.
                Utility.DeleteRhinoObject(doc, chain.RhinoId);
                return Utility.DeleteNodeAndReturnFailure(chain, doc);
            }
            return Result.Success;
        }
    }
}
