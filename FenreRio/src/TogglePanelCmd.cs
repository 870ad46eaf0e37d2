/*
 * Toggles one of the plugin's dockable panels. The user picks a panel type from an enum option
 * list, the type is mapped to a panel id through the PanelGuids table, and the panel is closed if
 * it is visible or opened otherwise. Pressing Enter without choosing keeps the default Parts
 * panel, and cancelling ends the command.
 */
using System.IO;

using Eto.Forms;

using IxdeTo;

using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using UxPanels = FenreRio.UX.JPanels;

using Command = Rhino.Commands.Command;


namespace FenreRio;

public class TogglePanelCmd : ExceptionSafeCommand
{
//\\\\\\\\\\\\\\\\\\\\\\\\
private static TogglePanelCmd _instance;
public TogglePanelCmd()
{ _instance = this; }

///<summary>The only instance of the TogglePanelCmd command.</summary>
public static TogglePanelCmd Instance => _instance;
//\\\\\\\\\\\\\\\\\\\\\\\\

public override string EnglishName => "J_TogglePanel";

protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Utility", "togglepanel.html");

protected override Result SafeRun(RhinoDoc doc, RunMode mode)
{
    var panelType = UxPanels.PanelType.Parts;
using (var gow = new GetOption())
{
    
    gow.SetCommandPrompt("Select panel to toggle");
    gow.AcceptNothing(true);
    var idxPanel = gow.AddOptionEnumList("Panel", UxPanels.PanelType.Parts);
    var res = gow.Get();
    // The type changes only when the Panel option is picked. Enter returns Nothing and falls
    // through with Parts, and any other result besides Cancel also keeps Parts.
    if (res ==  GetResult.Option && gow.OptionIndex() == idxPanel)
        panelType = gow.GetSelectedEnumValue<UxPanels.PanelType>();
    if (res ==  GetResult.Cancel)
        return Result.Cancel;
    
}
    var panelId = UxPanels.PanelGuids[panelType];

    if (Panels.IsPanelVisible(panelId))
        Panels.ClosePanel(panelId);
    else 
        Panels.OpenPanel(panelId);

    return Result.Success;
}
}
