/*
 * Shows or hides the generating lines owned by visible pattern parts and stores the choice on the
 * part manager. The command reads a Hide/Show toggle, or the typed word swap to flip the manager's
 * current flag, and ToggleGeneratingLines applies the result and registers undo. Undo and redo
 * restore only the manager flag, not each line's visibility.
 */
using Rhino;
using Rhino.Commands;
using System;
using System.IO;
using IxdeTo.Parts;
using Eto.Forms;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
  [CommandStyle(Rhino.Commands.Style.ScriptRunner | Rhino.Commands.Style.Transparent)]
  [System.Runtime.InteropServices.Guid("48540bfa-3d0b-4198-b2cd-baaada685905")]
  public class PartToggleGeneratingLinesCmd : ExceptionSafeCommand
  {
    public PartToggleGeneratingLinesCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the PartToggleGeneratingLinesCmd command.</summary>
    public static PartToggleGeneratingLinesCmd Instance { get { return _instance; } }
    static PartToggleGeneratingLinesCmd _instance;

    public override string EnglishName { get { return "J_PartToggleGeneratingLines"; } }
    protected override string CommandContextHelpUrl => Path.Combine(IxdeTo.Utility.DocPath, "Parts", "partvisibility.html#generating");

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // 1 - Option to show or hide
      OptionToggle hideShow = new OptionToggle(false, "Hide", "Show");

      PartManager fromManager = PartManager.AcquireFromDoc(doc);
      using (var go = new GetOption())
      {
        go.AcceptString(true);
        // The toggle starts at false (Hide); a typed string other than swap leaves it false, so
        // the lines are hidden.
        go.AddOptionToggle("Toggle", ref hideShow);
        var res = go.Get();

        if (res == GetResult.String)
        {
          // The comparison lowercases the input first, so Swap or SWAP also flip the flag.
          if (go.StringResult().ToLower() == "swap")
            hideShow.CurrentValue = !fromManager.ShowGeneratingLines;
        }
        else if (res != GetResult.Option)
          return Result.Cancel;
      }

      ToggleGeneratingLines(doc, hideShow.CurrentValue);

      return Result.Success;
    }

    public void ToggleGeneratingLines(RhinoDoc doc, bool show)
    {
      PartManager manager = PartManager.AcquireFromDoc(doc);
      bool previous = manager.ShowGeneratingLines;
      manager.ShowGeneratingLines = show;
      // Only visible parts and their visible owned lines are changed, while the manager flag
      // changes for all.
      foreach (PatternPart part in manager.GetPatternParts(PartManager.VisibleState.Visible))
      {
        foreach (var node in part.OwnedGenLines(manager, PartManager.VisibleState.Visible))
        {
          var obj = IxdeTo.Utility.FindObject(doc, node.RhinoId);
          // A line whose object is currently selected keeps its visibility; a line with no object
          // found still gets the call.
          if (obj is null || obj.IsSelected(true) <= 0)
            node.SetVisibility(show);
        }
      }


      // The undo tag stores the new flag and the previous value.
      RegisterUndo(doc, "Toggle generating lines", Tuple.Create(show, previous));
      doc.Views.Redraw();
    }

    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      var data = tag as Tuple<bool, bool>;

      bool value = data.Item1;
      // Redo applies the stored new value, undo the stored previous one.
      PartManager.AcquireFromDoc(doc).ShowGeneratingLines = isRedo ? value : data.Item2;
    }
  }
}
