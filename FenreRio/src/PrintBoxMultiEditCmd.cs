/*
 * Applies one set of print box options to every print box in the active parts. The options come
 * from the multi-dialog or from command-line options with the same fixed defaults as the
 * multi-create command. Each box gets an undo snapshot, the new values, an evaluation and a redo
 * snapshot, in that order. At the first evaluation failure the loop stops, every box edited so far
 * is restored, including the failing one, and redo snapshots are cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
  public class PrintBoxMultiEditCmd : NodeEditCommand
  {
    static PrintBoxMultiEditCmd _instance;

    public PrintBoxMultiEditCmd()
    {
      _instance = this;
    }

    public static PrintBoxMultiEditCmd Instance => _instance;

    protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Pattern", "printbox.html#multiedit");

    public override string EnglishName => "J_PrintBoxMultiEdit";

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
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

      var printBoxList = new List<PrintBoxNode>();
      foreach (var part in manager.GetActiveParts())
      {
        if (part.HasPrintBox())
        {
          // One part can contribute several print boxes.
          printBoxList.AddRange(part.GetPrintBoxes());
        }
      }

      if (printBoxList.Count == 0)
      {
        RhinoApp.WriteLine(I18n.Tr("No active parts in this model"));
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
          getOpt.AcceptString(true);

          while (getOpt.Get() == GetResult.Option) ;

          if (getOpt.Result() == GetResult.Cancel ||
              getOpt.Result() == GetResult.String)
          {
            return Result.Cancel;
          }
        }

        info.ScaleFactor = sizeOption.CurrentValue;
        if (info.ScaleFactor < 2) info.ScaleFactor = 2;
        info.PrintArea = areaOption.CurrentValue;
        info.PrintModelName = modelNameOption.CurrentValue;
        info.PrintPartName = partNameOption.CurrentValue;
        info.PrintSize = sizeVisibleOption.CurrentValue;
        info.PrintPeripheral = peripheralOption.CurrentValue;
        info.PrintDate = dateOption.CurrentValue;
      }

      bool cantEvaluate = false;
      int i = 0;
      // i is declared outside the loop so that after a break it still indexes the box that failed.
      for (; i < printBoxList.Count; i++)
      {
        var printBox = printBoxList[i];
        // Taken before the values change, so the snapshot holds the box's state before this
        // command.
        FillUndoSnapshot(printBox);
        printBox.ScaleFactor = info.ScaleFactor;
        printBox.PrintArea = info.PrintArea;
        printBox.PrintModelName = info.PrintModelName;
        printBox.PrintPartName = info.PrintPartName;
        printBox.PrintSize = info.PrintSize;
        printBox.PrintPeripheral = info.PrintPeripheral;
        printBox.PrintDate = info.PrintDate;

        if (!printBox.EvaluateNode(""))
        {
          cantEvaluate = true;
          break;
        }
        FillRedoSnapshot(printBox);
      }
      if (cantEvaluate)
      {
        // j <= i includes the failing box. With three boxes where the second fails, i=1, so
        // indices 0 and 1 are restored and the third is untouched. This relies on UndoSnapshot[j]
        // matching printBoxList[j], which holds when each box adds one entry in order.
        for (int j = 0; j <= i; j++)
        {
          Utility.RestoreAndEvaluate(UndoSnapshot[j], printBoxList[j], doc);
        }
        // Redo entries describe states that were just rolled back, so they are discarded.
        RedoSnapshot.Clear();
        RhinoApp.WriteLine("Some printboxes could not be edited.");
        return Result.Failure;
      }
      return Result.Success;
    }
  }
}
