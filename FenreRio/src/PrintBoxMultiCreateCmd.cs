/*
 * Adds print boxes to every visible part that has an external boundary and no print box yet, using
 * one set of display options for all of them. The options come from the multi-dialog when
 * interactive, or from command-line options with fixed defaults otherwise. Each part is then
 * zoomed to, and everything except its nodes is locked. A print box is created from its boundary
 * and placed with the create command's SetPrintBoxPosition. Escape stops the remaining parts,
 * Enter skips the current one, and the command reports Success if at least one box was added.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Result = Rhino.Commands.Result;
namespace FenreRio
{
  public class PrintBoxMultiCreateCmd : ExceptionSafeCommand
  {
    static PrintBoxMultiCreateCmd _instance;

    public PrintBoxMultiCreateCmd()
    {
      _instance = this;
    }

    public static PrintBoxMultiCreateCmd Instance => _instance;

    public override string EnglishName => "J_PrintBoxMultiCreate";

    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\printbox.html#multi";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // Checked before acquiring the manager so a model without parts ends with a message.
      if (!PartManager.ExistsForDoc(Utility.GetIdFromDoc(doc)))
      {
        RhinoApp.WriteLine(I18n.Tr("No parts in this model"));
        return Result.Cancel;
      }

      var manager = PartManager.AcquireFromDoc(doc);
      if (manager.PatternPartCount == 0)
      {
        RhinoApp.WriteLine(I18n.Tr("No parts in this model"));
        return Result.Cancel;
      }

      var partList = new List<PatternPart>();
      foreach (var pp in manager.GetPatternParts(PartManager.VisibleState.Visible))
      {
        // Parts without an external boundary are left out, since the print box is created from
        // that boundary.
        if (pp.GetExternalBoundary() != null && !pp.HasPrintBox() && pp.IsVisible)
        {
          partList.Add(pp);
        }
      }

      if (partList.Count == 0)
      {
        RhinoApp.WriteLine(I18n.Tr("All visible parts already have a printbox"));
        return Result.Cancel;
      }

      PrintboxMultiDialog.PrintBoxInfo info = new PrintboxMultiDialog.PrintBoxInfo();
      if (mode == RunMode.Interactive)
      {
        using (var dialog = new PrintboxMultiDialog(Settings))
        {
          dialog.ShowSemiModalEto(doc);
          if (dialog.DialogResult != DialogResult.Ok)
          {
            return Result.Cancel;
          }
          info = dialog.Info;
        }
      }
      else
      {
        // Script defaults are fixed (scale 2, every flag on) and are not read from Settings.
        var sizeOption = new OptionInteger(2);
        var modelNameOption = new OptionToggle(true, "No", "Yes");
        var partNameOption = new OptionToggle(true, "No", "Yes");
        var sizeVisibleOption = new OptionToggle(true, "No", "Yes");
        var areaOption = new OptionToggle(true, "No", "Yes");
        var peripheralOption = new OptionToggle(true, "No", "Yes");
        var dateOption = new OptionToggle(true, "No", "Yes");

        using (var getOpt = new GetOption())
        {
          getOpt.AddOptionInteger("ScaleFactor", ref sizeOption);
          getOpt.AddOptionToggle("ModelName", ref modelNameOption);
          getOpt.AddOptionToggle("PartName", ref partNameOption);
          getOpt.AddOptionToggle("Size", ref sizeVisibleOption);
          getOpt.AddOptionToggle("Area", ref areaOption);
          getOpt.AddOptionToggle("Peripheral", ref peripheralOption);
          getOpt.AddOptionToggle("Date", ref dateOption);
          getOpt.AcceptNothing(true);
          // Typed text ends the option loop and is treated as a cancel below.
          getOpt.AcceptString(true);

          while (getOpt.Get() == GetResult.Option) ;

          if (getOpt.Result() == GetResult.Cancel ||
              getOpt.Result() == GetResult.String)
          {
            return Result.Cancel;
          }
        }

        info.ScaleFactor = sizeOption.CurrentValue;
        // Values below 2 are raised to 2, as in the single-part command.
        if (info.ScaleFactor < 2) info.ScaleFactor = 2;
        info.PrintArea = areaOption.CurrentValue;
        info.PrintModelName = modelNameOption.CurrentValue;
        info.PrintPartName = partNameOption.CurrentValue;
        info.PrintSize = sizeVisibleOption.CurrentValue;
        info.PrintPeripheral = peripheralOption.CurrentValue;
        info.PrintDate = dateOption.CurrentValue;
      }

      bool result = false;
      foreach (var part in partList)
      {
        var boundary = part.GetExternalBoundary();
        // Collects the part's own node ids so only this part's objects stay unlocked while its box
        // is placed.
        var rhinoIdList = new List<Guid>();
        foreach (var node in part.Nodes)
        {
          rhinoIdList.Add(node.RhinoId);
        }
        doc.Views.ActiveView.ActiveViewport.ZoomBoundingBox(part.GetBoundingBox(""));
        using (NodeLocker.AllExceptList(doc, rhinoIdList))
        {
          RhinoApp.WriteLine(I18n.Tr("Add print box to") + ": " + part.Name);
          PrintBoxNode printBoxNode = PrintBoxNode.Create(boundary);
          printBoxNode.ScaleFactor = info.ScaleFactor;
          printBoxNode.PrintModelName = info.PrintModelName;
          printBoxNode.PrintPartName = info.PrintPartName;
          printBoxNode.PrintSize = info.PrintSize;
          printBoxNode.PrintArea = info.PrintArea;
          printBoxNode.PrintPeripheral = info.PrintPeripheral;
          printBoxNode.PrintDate = info.PrintDate;

          // Depends on PrintBoxCreateCmd having been constructed, since Instance is set only in
          // its constructor.
          var positionResult = PrintBoxCreateCmd.Instance.SetPrintBoxPosition(printBoxNode);

          if (positionResult == Result.Cancel)
          {
            // Escape disconnects the unfinished node and stops the loop; boxes already added to
            // earlier parts stay.
            printBoxNode.LostObjectConnection(doc);
            break;
          }
          else if (positionResult == Result.Nothing)
          {
            printBoxNode.LostObjectConnection(doc);
            // Enter disconnects the node and moves on to the next part.
            continue;
          }

          if (printBoxNode.EvaluateNode(""))
          {
            NodeRegistry.RegisterNode(printBoxNode, true);
            // Detaches the node from every part it reports and then adds it only to the current
            // part, so the box belongs to this one part.
            foreach (var key in printBoxNode.GetPartNames())
            {
              var ppart = manager.Get(key) as PatternPart;
              ppart.RemoveNode(printBoxNode);
            }
            part.AddNode(printBoxNode);
            result = true;
          }
          else
          {
            Logger.Error("Some printbox is not evaluate");
            printBoxNode.LostObjectConnection(doc);
          }
        }
      }
      // Success requires at least one box added; skipping or cancelling every part returns Cancel.
      if (result)
        return Result.Success;

      return Result.Cancel;
    }
  }
}
