using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Input;
using System;
using System.Collections.Generic;

namespace FenreRio
{
    /// <summary>
    /// Command called to turn on the grips of the selected margins.
    /// </summary>
    [System.Runtime.InteropServices.Guid("ed64366e-6e3d-46f8-82b2-41062a1cb101")]
    public class MarginGripOnCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// The unique instance.
        /// </summary>
        private static MarginGripOnCmd _instance;
        /// <summary>
        /// This flag ensures the grips enabler is registered only once for this command instance,
        /// however many times the command runs.
        /// </summary>
        private bool m_gripEnabled = false;

        /// <summary>
        /// Constructs the instance of this command.
        /// </summary>
        public MarginGripOnCmd()
        {
            _instance = this;
        }

        /// <summary>
        /// Gets the instance of this command.
        /// </summary>
        public static MarginGripOnCmd Instance => _instance;

        public override string EnglishName => "J_MarginGripOn";

        protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\marginbase.html#grips";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            List<RhinoObject> selObjs = new List<RhinoObject>();

            // Pick the margins on which to turn on the grip
            using (var go = new CustomGetObject(doc, mode))
            using (NodeLocker.AllExcept<MarginNode>(doc))
            {
                go.SetCommandPrompt(I18n.Tr("Please select the margin to edit"));
                if (go.GetMultiple(1, -1) != GetResult.Object)
                {
                    return Result.Cancel;
                }

                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var node = go.GetNodeAt(i, true);
                    // Only selections that resolve to a MarginNode are kept, so other picked nodes
                    // are ignored.
                    if (node != null && node is MarginNode)
                    {
                        selObjs.Add(go.ObjectAt(i).Object());
                    }
                }
            }

            if (selObjs.Count == 0)
            {
                return Result.Cancel;
            }

            if (m_gripEnabled == false)
            {
                // Register the callback the listens for pick objects
                CustomObjectGrips.RegisterGripsEnabler(TurnOnGrips, typeof(MarginNodeGrips));
                m_gripEnabled = true;
            }

            // Create the instance that holds the state of the object being edited
            foreach (RhinoObject obj in selObjs)
            {
                // Grips are turned on right away for the current selection, without waiting for
                // the callback.
                TurnOnGrips(obj);
            }

            doc.Views.Redraw();

            return Result.Success;
        }

        /// <summary>
        /// Used as callback to both create the CustomObjectGrips object on first selection of a MarginNode and reenable the grips on re-selection
        /// </summary>
        internal static void TurnOnGrips(RhinoObject obj)
        {
            if (obj == null)
            {
                return;
            }

            // Objects that are not registered margins are left without custom grips.
            MarginNode node = NodeRegistry.Get<MarginNode>(obj.Document, obj.Id);
            if (node == null)
            {
                return;
            }

            // A fresh grips object is built on every call, so each enable starts from the node's
            // current state.
            MarginNodeGrips grips = new MarginNodeGrips(node);
            obj.EnableCustomGrips(grips);
        }
    }
}
