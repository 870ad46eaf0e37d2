/*
 * Measures distance along one pinned graded size of a pattern curve, between two points picked on
 * that sized curve. After checking that the conduit has pinned sizes, it takes the curve node and
 * then the size. A single pinned size is used directly; otherwise the user chooses from a list box
 * when interactive, or types a name that is checked against the pinned set. A loop then asks for
 * start and end points, previews the trimmed length with the document's unit name, and prints each
 * final length. A non-point result from either pick ends the command with Success.
 */
using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using IxdeTo;
using System.Drawing;

namespace FenreRio
{
  public class MeasureOnGradedCurveCmd : ExceptionSafeCommand
  {
    private static MeasureOnGradedCurveCmd _instance;

    public MeasureOnGradedCurveCmd()
    {
      _instance = this;
    }

    public static MeasureOnGradedCurveCmd Instance => _instance;

    public override string EnglishName => "J_MeasureOnGradedCurve";
    protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Grade", "measuregrade.html#measure_graded_curve");

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      GradedLinePinningConduit pinDisplay = GradedLinePinningConduit.Acquire(doc);
      var pinnedSizes = pinDisplay.GetPinnedSizes();
      if (pinnedSizes.Count == 0)
      {
        RhinoApp.WriteLine(I18n.Tr("There are no pinned curves to add"));
        return Result.Cancel;
      }

      PatternNode movingCurve;
      using (CustomGetObject go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(I18n.Tr("Please select the curve to measure across the grade"));
        if (go.Get() != GetResult.Object)
          return Result.Cancel;

        movingCurve = go.GetNode(true);
      }

      if (movingCurve == null)
        return Result.Cancel;

      string size;
      if (pinnedSizes.Count == 1)
        size = pinnedSizes.ElementAt(0);
      else
      {
        // A null from the list box becomes a null string through the cast and is caught by the
        // empty check below.
        if (mode == RunMode.Interactive)
          size = (string)Dialogs.ShowListBox(I18n.Tr("Size selection"), I18n.Tr("Select the size you want to measure"),
            pinnedSizes.ToList());
        else
        {
          using (GetString stringGetter = new GetString())
          {
            if (stringGetter.Get() != GetResult.String)
              return Result.Cancel;

            size = stringGetter.StringResult();
            // A typed name must match one of the pinned sizes exactly, or the command cancels.
            if (!pinnedSizes.Contains(size))
            {
              RhinoApp.WriteLine("No size " + size);
              return Result.Cancel;
            }
          }
        }
      }

      if (string.IsNullOrEmpty(size))
        return Result.Nothing;

      Color prevCol = NodeSettings.PreviewColor;
      
      // Measuring happens on the node's cached curve for the chosen size, not on its base curve.
      Curve refCrv = movingCurve.GetCachedCurve(size);

      bool doContinue = true;
      // The loop runs one measurement per pass; it is left only through the returns inside it.
      while (doContinue)
      {
        double firstT = 0d, secondT = 0d;
        using (GetPoint firstPointGetter = new GetPoint())
        {
          firstPointGetter.AcceptNothing(true);
          firstPointGetter.SetCommandPrompt(I18n.Tr("Select where to measure from"));
          firstPointGetter.DynamicDraw += (sender, args) =>
          {
            args.Display.DrawCurve(refCrv, prevCol, Utility.ScalePixels(3));
          };
          firstPointGetter.Constrain(refCrv, false);
          // AcceptNothing lets enter finish. A non-point result, including nothing or cancel, ends
          // the command with Success.
          if (firstPointGetter.Get() != GetResult.Point)
            return Result.Success;
          Point3d firstPt = firstPointGetter.Point();
          // If the point cannot be projected onto the curve, the pass restarts with a fresh first
          // pick.
          if (!refCrv.ClosestPoint(firstPt, out firstT))
            continue;
        }

        Vector3d txtOffset = new Vector3d(2.5, 2.5, 0);
        // This unit suffix is appended after each displayed and printed length.
        var sysName = doc.GetUnitSystemName(true, false, true, true);
        using (GetPoint secondPointGetter = new GetPoint())
        {
          secondPointGetter.AcceptNothing(true);
          secondPointGetter.SetCommandPrompt(I18n.Tr("Select where to measure to"));
          secondPointGetter.DynamicDraw += (sender, args) =>
          {
            args.Display.DrawCurve(refCrv, prevCol, Utility.ScalePixels(3));
            args.Display.DrawPoint(refCrv.PointAt(firstT), PointStyle.Simple, 3, prevCol);
            args.Display.DrawPoint(refCrv.PointAt(firstT), PointStyle.Simple, 2, Color.White);
            // The preview updates secondT live; the final pick below overwrites it.
            if (refCrv.ClosestPoint(args.CurrentPoint, out secondT))
            {
              // Sorting the parameters keeps the trimmed span between the two picks whichever came
              // first, e.g. picks at t = 8 then t = 3 trim [3, 8].
              Curve trimmedCurve = refCrv.Trim(Math.Min(firstT, secondT), Math.Max(firstT, secondT));
              // Trim can return null, for instance when both picks fall on the same parameter;
              // then no text is drawn.
              if (trimmedCurve != null)
              {
                double distance = trimmedCurve.GetLength();
                args.Display.Draw2dText(distance.ToString("F3") + sysName, prevCol, args.CurrentPoint + txtOffset, false, 24);
              }
            }
          };
          secondPointGetter.Constrain(refCrv, false);
          if (secondPointGetter.Get() != GetResult.Point)
            return Result.Success;
          if (!refCrv.ClosestPoint(secondPointGetter.Point(), out secondT))
            continue;
        }

        // Same ordering as the preview. A null trim prints nothing, and the loop goes on to the
        // next pair.
        Curve finalCrv = refCrv.Trim(Math.Min(firstT, secondT), Math.Max(firstT, secondT));
        if (finalCrv != null)
          RhinoApp.WriteLine(finalCrv.GetLength().ToString("F3") + sysName);
      }
      return Result.Success;
    }

    /// <summary>
    /// Undo clears every pin from the document's pinning conduit; redo does nothing.
    /// </summary>
    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      if (!isRedo)
        GradedLinePinningConduit.UnpinAll(doc);
    }
  }
}
