/*
 * Flips the parts panel: it closes the panel if it is visible and opens it otherwise, always
 * returning Success.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace FenreRio
{
    [Guid("3cc794fe-2e75-4feb-a443-0196f274341d")]
    public class TogglePartPanelCmd : ExceptionSafeCommand
    {
        static TogglePartPanelCmd _instance;
        public TogglePartPanelCmd()
        {
            _instance = this;
        }

        public static TogglePartPanelCmd Instance => _instance;

        public override string EnglishName => "J_TogglePartPanel";

        protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Utility", "togglepanel.html");

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // The panel id is looked up by the Parts entry of the panel type table; visibility is
            // checked on that id on every run.
            var panelId = JPanels.PanelGuids[JPanels.PanelType.Parts];
            if (Panels.IsPanelVisible(panelId))
            {
                Panels.ClosePanel(panelId);
            }
            else
            {
                Panels.OpenPanel(panelId);
            }
            return Result.Success;
        }
    }
}
