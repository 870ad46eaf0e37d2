/*
 * Creates a print box for a selected cut boundary. The user picks its position and rotation with
 * two point picks, and its display flags are prefilled from stored settings. The flags can then be
 * adjusted in a dialog, or through command-line options when not interactive. After that the box
 * is evaluated, registered and attached to each of the boundary's parts that has no print box yet.
 * The chosen scale factor and flags are written back to settings only on success, so the next run
 * starts from them. RunAsMacro and SetPrintBoxPosition are public so the edit and multi-create
 * commands reuse the same option prompt and placement steps.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Result = Rhino.Commands.Result;
namespace FenreRio
{
  [Guid("9f59e3e6-5482-481b-b514-414f9b5fd73b")]
  public class PrintBoxCreateCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// Set by the constructor; PrintBoxMultiCreateCmd reaches SetPrintBoxPosition through Instance,
    /// which stays null until this command has been constructed.
    /// </summary>
    static PrintBoxCreateCmd _instance;

    /// <summary>
    /// Keys into the command's Settings store. Each is read to prefill a new node and written back
    /// only after a successful creation, so cancelled runs leave the remembered choices unchanged.
    /// </summary>
    const string ScaleFactor = "scaleFactor";
    const string AreaKey = "printbox-print-area";
    const string DateKey = "printbox-print-date";
    const string ModelKey = "printbox-print-model";
    const string PartKey = "printbox-print-part";
    const string PeriKey = "printbox-print-peripheral";
    const string SizeKey = "printbox-print-size";

    public PrintBoxCreateCmd()
    {
      _instance = this;
    }

    public static PrintBoxCreateCmd Instance => _instance;

    public override string EnglishName => "J_PrintBoxCreate";

    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\printbox.html";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      PatternNode boundaryNode;
      // Locks every node except cut boundaries while picking, so the pick can only land on a
      // boundary; the lock is released before the semantic check below.
      using (NodeLocker.AllExceptSemantic(doc, NodeSemantic.CutBoundary))
      {
        using (var go = new CustomGetObject(doc, mode))
        {
          go.SetCommandPrompt(I18n.Tr("Please select a boundary in a part"));
          var result = go.Get();
          if (result != GetResult.Object)
          {
            return Result.Cancel;
          }

          boundaryNode = go.GetNode(true);
        }
      }

      if (!boundaryNode.SupportSemantic(NodeSemantic.CutBoundary))
      {
        RhinoApp.WriteLine(I18n.Tr("Selected object is not a boundary"));
        return Result.Cancel;
      }

      var partList = new List<string>(boundaryNode.GetPartNames());
      var partManager = PartManager.AcquireFromDoc(doc);

      // Walks backwards so RemoveAt does not shift entries not yet visited. For example, with
      // parts [A, B] that both have a print box, i=1 removes B leaving one, then i=0 removes A
      // leaving zero, which triggers the message.
      for (int i = partList.Count - 1; i >= 0; i--)
      {
        var partName = partList[i];
        var part = partManager.Get(partName) as PatternPart;
        if (part.HasPrintBox())
        {
          partList.RemoveAt(i);
          // This fires only when removing a part empties the list; a boundary that belonged to no
          // part at all is caught by the check after the loop.
          if (partList.Count == 0)
          {
            if (mode == RunMode.Interactive)
            {
              Dialogs.ShowMessage(I18n.Tr("All selected curve's parts already contain a printbox"), I18n.Tr("Cannot create printbox"), ShowMessageButton.OK, ShowMessageIcon.Error);
            }
            else
            {
              RhinoApp.WriteLine(I18n.Tr("All selected curve's parts already contain a printbox"));
            }
            return Result.Cancel;
          }
        }
      }

      if (partList.Count == 0)
      {
        if (mode == RunMode.Interactive)
        {
          Dialogs.ShowMessage(I18n.Tr("Selected curve is not contained in any part"), I18n.Tr("Cannot create printbox"), ShowMessageButton.OK, ShowMessageIcon.Error);
        }
        else
        {
          RhinoApp.WriteLine(I18n.Tr("Selected curve is not contained in any part"));
        }
        return Result.Cancel;
      }

      var printBoxNode = PrintBoxNode.Create(boundaryNode);
      
      // Falls back to 2 when no scale factor was stored; 2 is also the lowest value RunAsMacro
      // accepts.
      printBoxNode.ScaleFactor = Settings.GetInteger(ScaleFactor, 2);

      // Placement happens before the flags are filled; both Cancel and Nothing (Enter at the first
      // prompt) end the command here.
      var setPositionResult = SetPrintBoxPosition(printBoxNode);
      if (setPositionResult != Result.Success)
      {
        return Result.Cancel;
      }

      printBoxNode.PrintArea = Settings.GetBool(AreaKey, true);
      printBoxNode.PrintDate = Settings.GetBool(DateKey, true);
      printBoxNode.PrintModelName = Settings.GetBool(ModelKey, true);
      printBoxNode.PrintPartName = Settings.GetBool(PartKey, true);
      printBoxNode.PrintPeripheral = Settings.GetBool(PeriKey, true);
      printBoxNode.PrintSize = Settings.GetBool(SizeKey, true);

      if (mode == RunMode.Interactive)
      {
        using (var dlg = new PrintBoxDialog(printBoxNode, false))
        {
          if (!dlg.ShowSemiModalEto(doc))
          {
            // Cancelling the dialog deletes the new node instead of leaving it in the document.
            return Utility.DeleteNodeAndReturnFailure(printBoxNode, doc);
          }
        }
      }
      else
      {
        if (!RunAsMacro(printBoxNode))
        {
          return Result.Cancel;
        }
      }

      // Registration and attaching to parts happen only after the node evaluates, so a failed
      // evaluation leaves no part referring to it.
      if (!printBoxNode.EvaluateNode(""))
      {
        Logger.Error("node is not evaluate");
        return Result.Cancel;
      }
      NodeRegistry.RegisterNode(printBoxNode, false);
      foreach (var partName in partList)
      {
        var part = PartManager.AcquireFromDoc(doc).Get(partName) as PatternPart;
        // HasPrintBox is checked again at attach time, so a part that has a print box by now is
        // skipped and keeps at most one.
        if (part != null && !part.HasPrintBox())
        {
          part.AddNode(printBoxNode);
        }
      }

      Settings.SetInteger(ScaleFactor, printBoxNode.ScaleFactor);
      Settings.SetBool(AreaKey, printBoxNode.PrintArea);
      Settings.SetBool(DateKey, printBoxNode.PrintDate);
      Settings.SetBool(ModelKey, printBoxNode.PrintModelName);
      Settings.SetBool(PartKey, printBoxNode.PrintPartName);
      Settings.SetBool(PeriKey, printBoxNode.PrintPeripheral);
      Settings.SetBool(SizeKey, printBoxNode.PrintSize);
      doc.Views.Redraw();
      return Result.Success;
    }

    /// <summary>
    /// Offers the node's current values as command-line options and applies them only after the
    /// prompt ends, so a cancel leaves the node unchanged. Shared by the create and edit commands.
    /// </summary>
    public static bool RunAsMacro(PrintBoxNode printBoxNode)
    {
      var sizeOption = new OptionInteger(printBoxNode.ScaleFactor);
      var modelNameOption = new OptionToggle(printBoxNode.PrintModelName, "No", "Yes");
      var partNameOption = new OptionToggle(printBoxNode.PrintPartName, "No", "Yes");
      var sizeVisibleOption = new OptionToggle(printBoxNode.PrintSize, "No", "Yes");
      var areaOption = new OptionToggle(printBoxNode.PrintArea, "No", "Yes");
      var peripheralOption = new OptionToggle(printBoxNode.PrintPeripheral, "No", "Yes");
      var dateOption = new OptionToggle(printBoxNode.PrintDate, "No", "Yes");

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

        while (getOpt.Get() == GetResult.Option) ;

        if (getOpt.Result() == GetResult.Cancel)
        {
          return false;
        }
      }

      printBoxNode.ScaleFactor = sizeOption.CurrentValue;
      // Values below 2 are raised to 2, so entering 0 or -5 stores 2.
      if (printBoxNode.ScaleFactor < 2)  printBoxNode.ScaleFactor = 2;
      printBoxNode.PrintArea = areaOption.CurrentValue;
      printBoxNode.PrintModelName = modelNameOption.CurrentValue;
      printBoxNode.PrintPartName = partNameOption.CurrentValue;
      printBoxNode.PrintSize = sizeVisibleOption.CurrentValue;
      printBoxNode.PrintPeripheral = peripheralOption.CurrentValue;
      printBoxNode.PrintDate = dateOption.CurrentValue;
      return true;
    }

    /// <summary>
    /// Two picks: first the anchor position, then a point that sets the rotation. Returns Cancel on
    /// Escape, Nothing when Enter is pressed at the first prompt (which lets the multi-create
    /// command skip a part), and Success after both picks.
    /// </summary>
    public Result SetPrintBoxPosition(PrintBoxNode printBoxNode)
    {
      Point3d anchorPoint;
      // Get anchor point
      using (var getPoint = new GetPoint())
      {
        getPoint.SetCommandPrompt(I18n.Tr("Please select the position of the print box"));
        getPoint.AcceptNothing(true);
        getPoint.DynamicDraw += (sender, evt) =>
        {
          // The preview offsets the box from the node's own anchor to the cursor and draws it
          // unrotated.
          var direction = (Vector3d)evt.CurrentPoint - (Vector3d)printBoxNode.GetAnchorPoint("");
          var curve = printBoxNode.CreateGeometry(printBoxNode.AnchorPointParam, direction, 0);

          var color = NodeSettings.PreviewColor;
          evt.Display.DrawPoint(printBoxNode.GetAnchorPoint(""), color);
          evt.Display.DrawCurve(curve, color);
        };
        GetResult res = getPoint.Get();
        if (res == GetResult.Cancel)
        {
          return Result.Cancel;
        }

        if (res == GetResult.Nothing)
        {
          return Result.Nothing;
        }
        
        anchorPoint = getPoint.Point();
      }

      // Distance stores the offset from the node's anchor, not the absolute point: anchor (10,5,0)
      // and pick (12,8,0) give (2,3,0).
      Vector3d direction2 = new Vector3d(anchorPoint - printBoxNode.GetAnchorPoint(""));
      printBoxNode.Distance = direction2;

      // Get rotation
      using (var getPoint = new GetPoint())
      {
        getPoint.SetCommandPrompt(I18n.Tr("Please select the rotation of the print box"));
        // The rubber-band line from the picked position shows the direction that will become the
        // rotation.
        getPoint.SetBasePoint(anchorPoint, true);
        getPoint.DynamicDraw += (obj, evt) =>
        {
          var point = evt.CurrentPoint;
          var direction = new Vector3d(point - anchorPoint);
          // The angle from the world X axis is measured in the world XY plane; a pick straight
          // above the anchor gives direction (0,1,0) and an angle of π/2.
          var angle = Vector3d.VectorAngle(Vector3d.XAxis, direction, Plane.WorldXY);
          var curve = printBoxNode.CreateGeometry(printBoxNode.GetAnchorPoint(""), direction2, angle);

          var color = NodeSettings.PreviewColor;
          evt.Display.DrawPoint(printBoxNode.GetAnchorPoint(""), color);
          evt.Display.DrawCurve(curve, color);
        };

        // Unlike the first prompt, any result other than a point cancels, so this step has no
        // Nothing outcome.
        if (getPoint.Get() != GetResult.Point)
        {
          return Result.Cancel;
        }

        var point = getPoint.Point();
        var direction = new Vector3d(point - anchorPoint);
        var angle = Vector3d.VectorAngle(Vector3d.XAxis, direction, Plane.WorldXY);
        printBoxNode.Rotation = angle;
      }
      return Result.Success;
    }
  }
}
