/*
 * Opens the model quality analyser panel and returns Success whatever OpenPanel reports.
 */
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using System.IO;
using Utility = IxdeTo.Utility;

namespace FenreRio
{
    /// <summary>
    /// ScriptRunner style lets the command itself run scripts or other commands.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class ShowModelQualityAnalyserCmd : ExceptionSafeCommand
    {
        public override string EnglishName => "J_ShowModelQualityAnalyser";

        protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Utility", "modelanalyser.html");

        protected override Result SafeRun(RhinoDoc doc,RunMode mode)
        {
            var result = Rhino.UI.Panels.OpenPanel(typeof(ModelQualityAnalyserPanel));
            return Result.Success;
            
        }
    }
}
