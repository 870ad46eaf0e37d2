/*
 * Applies one set of print box settings to every print box in the model's active parts in a single
 * step. The settings come from a dialog when the command runs interactively, and from command-line
 * options otherwise. Before each node is changed, its state is captured for undo. The node then
 * gets the shared settings and is re-evaluated, and a redo snapshot is taken. If any evaluation
 * fails, every node touched so far is restored from its undo snapshot, the redo snapshots are
 * cleared and the command reports failure.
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

namespace FenreRio.Commands.Pattern
{
  public class PrintBoxMultiEditCmd : NodeEditCommand
  {
    #region from-codegen

    /// <summary>
    /// Each construction overwrites this field, so Instance returns the most recently constructed
    /// command.
    /// </summary>
    static PrintBoxMultiEditCmd _instance;
    public PrintBoxMultiEditCmd()
    {
      _instance = this;
    }

    public static PrintBoxMultiEditCmd Instance { get { return _instance; } }
    #endregion

    protected override string CommandContextHelpUrl => 
      Path.Combine(Utility.DocPath, "Pattern", "printbox.html#multiedit");

    public override string EnglishName
    {
      get { return "J_PrintBoxMultiEdit"; }
    }

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      // The manager's existence is tested before it is acquired, and its pattern-part count is
      // checked after. Either check fails with the same message.
      if (!PartManager.ExistsForDoc(Utility.GetIdFromDoc(doc)))
      {
        RhinoApp.WriteLine(I18n.Tr("No parts in this model"));
        return Result.Cancel;
      }
      var partManager = PartManager.AcquireFromDoc(doc);
      if (partManager.PatternPartCount == 0)
      {
        RhinoApp.WriteLine(I18n.Tr("No parts in this model"));
        return Result.Cancel;
      }

      // Boxes are gathered only from active parts that report having one. The command can
      // therefore cancel even when pattern parts exist, if none of the active ones has a print
      // box.
      var printBoxNodes = new List<PrintBoxNode>();
      foreach (var part in partManager.GetActiveParts())
      {
        if (part.HasPrintBox())
        {
          printBoxNodes.AddRange(part.GetPrintBoxes());
        }
      }
      if (printBoxNodes.Count == 0)
      {
        RhinoApp.WriteLine(I18n.Tr("No active parts in this model"));
        return Result.Cancel;
      }

      PrintboxMultiDialog.PrintBoxInfo info = new PrintboxMultiDialog.PrintBoxInfo();
      if (mode == RunMode.Interactive)
      {
        using (var dialog = new PrintboxMultiDialog(Settings))
        {
          EtoUtils.ShowSemiModalEto(dialog, doc);
          if (dialog.DialogResult != DialogResult.Ok)
            return Result.Cancel;
          info = dialog.Info;
        }
      }
      else
      {
        // The scale option starts at 2, which matches the lower clamp applied after the options
        // are read.
        var scaleOption = new OptionInteger(2);
        var modelOption = new OptionToggle(true, "No", "Yes");
        var partOption = new OptionToggle(true, "No", "Yes");
        var sizeOption = new OptionToggle(true, "No", "Yes");
        var areaOption = new OptionToggle(true, "No", "Yes");
        var peripheralOption = new OptionToggle(true, "No", "Yes");
        var dateOption = new OptionToggle(true, "No", "Yes");
        using (var go = new GetOption())
        {
          go.AddOptionInteger("ScaleFactor", ref scaleOption);
          go.AddOptionToggle("ModelName", ref modelOption);
          go.AddOptionToggle("PartName", ref partOption);
          go.AddOptionToggle("Size", ref sizeOption);
          go.AddOptionToggle("Area", ref areaOption);
          go.AddOptionToggle("Peripheral", ref peripheralOption);
          go.AddOptionToggle("Date", ref dateOption);
          go.AcceptNothing(true);
          go.AcceptString(true);

          // Each option click updates the bound option objects and prompts again. The loop ends on
          // Enter, a typed string or cancel.
          while (go.Get() == GetResult.Option)
          {
            // Required to make code write values
          }
          // Enter (GetResult.Nothing) falls through and keeps the current option values. Cancel or
          // a typed string aborts before any node is touched.
          if (go.Result() == GetResult.Cancel || go.Result() == GetResult.String)
            return Result.Cancel;
        }

        info.ScaleFactor = scaleOption.CurrentValue;
        // Values below 2 are raised to 2. For example, ScaleFactor=1 or 0 becomes 2, while 5 stays
        // 5.
        if (info.ScaleFactor < 2)
          info.ScaleFactor = 2;
        info.PrintArea = areaOption.CurrentValue;
        info.PrintModelName = modelOption.CurrentValue;
        info.PrintPartName = partOption.CurrentValue;
        info.PrintSize = sizeOption.CurrentValue;
        info.PrintPeripheral = peripheralOption.CurrentValue;
        info.PrintDate = dateOption.CurrentValue;
      }

      bool needsUndo = false;
      // The index is declared outside the loop so that after a break it still holds the position
      // of the node whose evaluation failed.
      int i;
      for (i = 0; i < printBoxNodes.Count; i++)
      {
        PrintBoxNode printBoxNode = printBoxNodes[i];
        // The snapshot is taken before any property is assigned, so it holds the node's previous
        // settings.
        FillUndoSnapshot(printBoxNode);

        printBoxNode.ScaleFactor = info.ScaleFactor;
        printBoxNode.PrintArea = info.PrintArea;
        printBoxNode.PrintModelName = info.PrintModelName;
        printBoxNode.PrintPartName = info.PrintPartName;
        printBoxNode.PrintSize = info.PrintSize;
        printBoxNode.PrintPeripheral = info.PrintPeripheral;
        printBoxNode.PrintDate = info.PrintDate;

        // When evaluation fails the loop stops, so the remaining nodes are never modified and get
        // no snapshots.
        if (!printBoxNode.EvaluateNode(""))
        {
          needsUndo = true;
          break;
        }
        FillRedoSnapshot(printBoxNode);
      }
      if (needsUndo)
      {
        // Restoration is inclusive of the failed node. For example, a failure at i=2 restores
        // nodes 0, 1 and 2, reading UndoSnapshot[j] as the snapshot taken for printBoxNodes[j].
        for (int j = 0; j <= i; j++)
        {
          Utility.RestoreAndEvaluate(UndoSnapshot[j], printBoxNodes[j], doc);
        }

        // Redo snapshots are dropped because the edit has been rolled back.
        RedoSnapshot.Clear();
        RhinoApp.WriteLine("Some printboxes could not be edited.");
        return Result.Failure;
      }
      return Result.Success;
    }

  }
}
