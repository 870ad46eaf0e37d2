/*
 * Toggles the grade table panel: closes it when visible and opens it otherwise, identifying it by
 * the GUID of the GradeTablePanel type.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using IxdeTo;
using FenreRio.UX;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("2747f3da-5ce9-4a4c-94b2-a3e8869184d2")]
    public class ToggleGradePanelCmd : ExceptionSafeCommand
    {
	private static ToggleGradePanelCmd _instance;
	public ToggleGradePanelCmd()
	{
	    _instance = this;
	}

	///<summary>The only instance of this command.</summary>
	public static ToggleGradePanelCmd Instance => _instance;

	public override string EnglishName => "J_ToggleGradePanel";

	protected override string CommandContextHelpUrl => System.IO.Path.Combine(Utility.DocPath, "Utility", "togglepanel.html");

	protected override Result SafeRun(RhinoDoc doc, RunMode mode)
	{
	    // The panel is located through the GUID attribute of its type, so the command works only
	    // if that attribute stays on GradeTablePanel.
	    var gradePanelID = typeof(GradeTablePanel).GUID;
	    if (Panels.IsPanelVisible(gradePanelID))
	    {
		Panels.ClosePanel(gradePanelID);
	    }
	    else
	    {
		Panels.OpenPanel(gradePanelID);
	    }
	    return Result.Success;
	}
    }
}
