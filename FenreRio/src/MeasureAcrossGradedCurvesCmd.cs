/*
 * Measures straight-line distances from a point on a pattern curve to points snapped onto that
 * curve's pinned graded sizes. It requires pinned sizes from the GradedLinePinningConduit. Hidden
 * pinned nodes are shown while the user picks a curve and a point, then hidden again on each exit
 * path. The picked point becomes an arc-length fraction, which the conduit turns into snap points
 * on the pinned sizes. Each click in the final loop reports a distance with X/Y components and
 * becomes the next origin, through the m_originPoint field shared with the preview.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo;
using IxdeTo.Grade;
using System.IO;
using Rhino.Display;
using System.Linq;
using System.Runtime.InteropServices;

namespace FenreRio
{
  [Guid("f30e0729-9c16-4c7f-91e0-c52ec3930e1f")]
  public class MeasureAcrossGradedCurvesCmd : GenericGradeCommand
  {
    private static MeasureAcrossGradedCurvesCmd _instance;
    /// <summary>
    /// Kept as a field because both the preview lambda and the measuring loop read it, and the loop
    /// advances it after each click.
    /// </summary>
    private Point3d m_originPoint;

    public MeasureAcrossGradedCurvesCmd()
    {
      _instance = this;
    }

    public static MeasureAcrossGradedCurvesCmd Instance => _instance;

    public override string EnglishName => "J_MeasureAcrossGrade";
    protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Grade", "measuregrade.html");

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      GradedLinePinningConduit pinDisplay = GradedLinePinningConduit.Acquire(doc);
      var pinnedSizes = pinDisplay.GetPinnedSizes();

      GradeProcessor proc = GradeProcessor.FromDoc(doc);
      string sampleSizeName = proc.Table.SampleSizeName;

      if (pinnedSizes.Count == 0)
      {
        RhinoApp.WriteLine(I18n.Tr("There are no pinned curves to add"));
        return Result.Cancel;
      }

      List<PatternNode> modifiedVisibility = new List<PatternNode>();
      // Make display of pinned lines visible
      foreach (PatternNode node in pinDisplay.GetNodesWithPinning())
      {
        // Only valid nodes that are currently hidden are collected, so the later
        // SetVisibility(false) calls re-hide just the nodes this command revealed.
        if (node.IsValid == false || node.IsVisible)
          continue;
        modifiedVisibility.Add(node);
      }
      SetVisibility(modifiedVisibility, true);
      doc.Views.Redraw();

      PatternNode movingCurve;
      using (CustomGetObject go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(I18n.Tr("Please select the curve to measure across the grade"));
        if (go.Get() != GetResult.Object)
        {
          SetVisibility(modifiedVisibility, false);
          return Result.Cancel;
        }

        movingCurve = go.GetNode(true);
      }

      if (movingCurve == null)
      {
        SetVisibility(modifiedVisibility, false);
        return Result.Cancel;
      }

      Curve movingCrv = movingCurve.GetCachedCurve("");

      double t;
      Point3d startPoint;

      using (GetPoint gpPicker = new GetPoint())
      {
        gpPicker.SetCommandPrompt(I18n.Tr("Please select the point to measure across the grade"));
        gpPicker.Constrain(movingCrv, false);
        if (gpPicker.Get() != GetResult.Point)
        {
          SetVisibility(modifiedVisibility, false);
          return Result.Cancel;
        }

        startPoint = gpPicker.Point();
        movingCrv.ClosestPoint(startPoint, out t);
      }

      SetVisibility(modifiedVisibility, false);
      doc.Views.Redraw();

      // This is an arc-length fraction, not a normalized domain parameter: a point 30 units along
      // a 120-unit curve gives 0.25 however the curve is parameterized.
      double param = movingCrv.GetLength(new Interval(movingCrv.Domain.Min, t)) / movingCrv.GetLength();

      Point3d[] snapPoints = pinDisplay.GetPointsOnGrade(movingCurve, param, pinnedSizes);


      // When the sample size itself is pinned, measuring starts at the picked point. Otherwise it
      // starts at the first snap point, which requires snapPoints to be non-empty.
      if (pinnedSizes.Contains(sampleSizeName))
        m_originPoint = startPoint;
      else
        m_originPoint = snapPoints[0];

      using (GetPoint picker = new GetPoint())
      {
        picker.SetCommandPrompt(I18n.Tr("Click to measure, enter, space or escape to exit"));
        picker.AddSnapPoints(snapPoints);
        pinDisplay.SnapInput(picker);
        Color prevColor = NodeSettings.PreviewColor;
        // The preview draws the snap points, a line from the origin, and the live distance as text
        // placed 4 pixels right of the cursor and a scaled 20 pixels above it.
        picker.DynamicDraw += (sender, evt) =>
        {
          evt.Display.DrawPoints(snapPoints, PointStyle.Simple, 5, prevColor);
          evt.Display.DrawLine(m_originPoint, evt.CurrentPoint, prevColor);
          int pixels = Utility.ScalePixels(20);
          string dist = (m_originPoint - evt.CurrentPoint).Length.ToString("F3");
          var drawLoc = evt.Viewport.WorldToClient(evt.CurrentPoint) + new Point2d(4d, -pixels);
          evt.Display.Draw2dText(dist, Color.White, drawLoc, false, pixels);
        };


        // Any result other than a point, such as enter, space or escape, ends the loop, and the
        // command still returns Success.
        while (picker.Get() == GetResult.Point)
        {
          Point3d measuredPoint = picker.Point();
          Vector3d measure = measuredPoint - m_originPoint;
          RhinoApp.WriteLine(I18n.Tr("Measured distance") + ": " + measure.Length.ToInvariantString("F3")
                                      + " X:" + measure.X.ToInvariantString("F3")
                                      + " Y:" + measure.Y.ToInvariantString("F3"));
          // The next measurement starts where this one ended.
          m_originPoint = measuredPoint;
        }
      }

      return Result.Success;
    }

    /// <summary>
    /// Used on every exit path, to show or re-hide the nodes collected in Exec.
    /// </summary>
    private void SetVisibility(List<PatternNode> invisibleNodes, bool state)
    {
      foreach (PatternNode node in invisibleNodes)
        node.SetVisibility(state);
    }
  }
}
