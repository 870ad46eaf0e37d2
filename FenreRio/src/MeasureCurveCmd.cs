/*
 * Lets the user pick a curve and then click a series of points on it. A live label beside the
 * cursor shows the length along the curve from the cursor's position to the last picked point,
 * with the length to the first picked point in parentheses. Typing a number adds snap points that
 * far along the curve on either side of the last picked point, and they wrap past the seam on
 * closed curves. Undo drops the last point, and Enter ends picking. With at least two points, each
 * point is added to the document with its label, the character height is saved, and the length
 * between the first and last points is written to the command line.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using IxdeTo;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Command = Rhino.Commands.Command;
using p = System.Drawing;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("c29c5d51-57bb-44b6-acf6-919384030a2e")]
  public class MeasureCurveCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// Settings key under which the label height persists between runs. It is read as the option's
    /// default and written back only when the command completes.
    /// </summary>
    private const string CharHeight = "char-height";

    public MeasureCurveCmd()
    {
      Instance = this;
    }

    ///<summary>The only instance of the MeasureCurveCmd command.</summary>
    public static MeasureCurveCmd Instance { get; private set; }

    protected override string CommandContextHelpUrl { get { return Utility.DocPath + @"\Utility\measurecurve.html"; } }
    public override string EnglishName { get { return "J_MeasureCurve"; } }

    protected override Rhino.Commands.Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      CurveObject crvObj;
      using (CustomGetObject go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(I18n.Tr("Please select curve to measure"));
        if (go.Get() != GetResult.Object)
          return Result.Cancel;
        // The picked object may not be a curve, in which case the cast gives null and the command
        // cancels below.
        crvObj = go.Obj as CurveObject;
      }
      if (crvObj == null)
        return Result.Cancel;

      // Offered only for closed curves. On an open curve it stays false, so Measure always takes
      // the direct span.
      OptionToggle optShortestPath = new OptionToggle(false, "No", "Yes");

      // Each entry pairs the label computed when the point was picked with the point itself, in
      // pick order. Only the first and last entries drive the final measurement.
      List<Tuple<string, Point3d>> measurePnts = new List<Tuple<string, Point3d>>();
      bool reenterLoop = true;
      Curve curve = crvObj.CurveGeometry;
      OptionDouble charHeight =
          new OptionDouble(Settings.GetDouble(CharHeight, 4.0), true, 1.0);
      using (GetPoint gp = new GetPoint())
      {
        gp.SetCommandPrompt(I18n.Tr("Please select the point to use for measurement"));
        // Constraining to the curve keeps every picked point on it, so ClosestPoint in Measure
        // finds it again.
        gp.Constrain(crvObj.CurveGeometry, false);
        gp.AddOptionDouble("CharHeight", ref charHeight);
        gp.AcceptUndo(true);
        // Accepting nothing lets Enter return a result that falls through to the loop exit.
        // Accepting numbers turns typed distances into GetResult.Number.
        gp.AcceptNothing(true);
        gp.AcceptNumber(true, true);
        if (curve.IsClosed)
          gp.AddOptionToggle("ShortestPath", ref optShortestPath);

        gp.DynamicDraw += (sender, evt) =>
        {
          // These are the snap points added by a typed distance, drawn so the user can see where
          // they landed.
          Point3d[] snapPnts = gp.GetSnapPoints();
          evt.Display.DrawPoints(snapPnts, PointStyle.ControlPoint, Utility.ScalePixels(3), p.Color.White);
          if (measurePnts.Count > 0)
          {
            // Recomputed on every redraw, so the label tracks the cursor with the current
            // ShortestPath setting.
            string measureString = GetMeasureString(doc, curve, measurePnts, optShortestPath.CurrentValue, evt.CurrentPoint);
            p.Point pnt = evt.Viewport.ScreenToClient(Cursor.Position);
            Point2d dynamicTextPosition = new Point2d(pnt.X + 10, pnt.Y - 20);
            foreach (Tuple<string, Point3d> pnt3d in measurePnts)
            {
              evt.Display.DrawPoint(pnt3d.Item2, NodeSettings.PreviewColor);
              Plane plane = Plane.WorldXY;
              plane.Origin = pnt3d.Item2;
              evt.Display.Draw3dText(pnt3d.Item1, p.Color.White, plane, charHeight.CurrentValue, "Arial bold");
            }
            evt.Display.Draw2dText(measureString, p.Color.White, dynamicTextPosition, false, Utility.ScalePixels(16), "Arial bold");
          }
        };
        while (reenterLoop)
        {
          GetResult res = gp.Get();
          if (res == GetResult.Point)
          {
            // Snap points from a previous typed distance are discarded once a point is actually
            // picked.
            gp.ClearSnapPoints();
            // For the very first point the list is still empty, so its label is the all-zero
            // string.
            string measureString = GetMeasureString(doc, curve, measurePnts, optShortestPath.CurrentValue, gp.Point());
            measurePnts.Add(new Tuple<string, Point3d>(measureString, gp.Point()));
            continue;
          }

          if (res == GetResult.Number)
          {
            gp.ClearSnapPoints();
            // With no points picked yet, typed distances are measured from the start of the curve.
            double t = curve.Domain.T0;
            if (measurePnts.Count > 0)
              curve.ClosestPoint(measurePnts[measurePnts.Count - 1].Item2, out t, 0.1);
            // Arc length from the curve start to the last picked point, used as the origin for the
            // offsets below.
            double length = curve.GetLength(new Interval(curve.Domain.T0, t));
            double number = gp.Number();
            double fullLength = curve.GetLength();
            // Example: length 30, typed 10, curve 100 long gives snaps at 20 and 40. On an open
            // curve, an offset that would fall before the start or past the end produces no snap
            // on that side.
            if (length - number > 0)
              gp.AddSnapPoint(curve.PointAtLength(length - number));
            else
            {
              if (curve.IsClosed)
              {
                // Wraps backwards past the seam. With length 30 and typed 40 on a 100-long closed
                // curve, the snap lands at 100 - (40 - 30) = 90.
                double l = fullLength - (number - length);
                gp.AddSnapPoint(curve.PointAtLength(l));
              }
            }
            if (length + number < fullLength)
              gp.AddSnapPoint(curve.PointAtLength(length + number));
            else
            {
              if (curve.IsClosed)
              {
                // Wraps forwards past the seam. With length 70 and typed 40 on a 100-long closed
                // curve, the snap lands at 40 - (100 - 70) = 10.
                double l = number - (fullLength - length);
                gp.AddSnapPoint(curve.PointAtLength(l));
              }
            }
            continue;
          }

          // A changed option is already written back through the ref arguments, so the loop just
          // asks again.
          if (res == GetResult.Option)
            continue;

          if (res == GetResult.Undo)
          {
            if (measurePnts.Count != 0)
              measurePnts.RemoveAt(measurePnts.Count - 1);
            continue;
          }

          if (res == GetResult.Cancel)
            return Result.Cancel;

          // Any other result, such as Enter with no input, ends picking and keeps the points
          // gathered so far.
          reenterLoop = false;
        }
      }
      // A single point measures nothing, so the document is left untouched.
      if (measurePnts.Count < 2)
        return Result.Cancel;
      Settings.SetDouble(CharHeight, charHeight.CurrentValue);
      foreach (Tuple<string, Point3d> pnt3d in measurePnts)
      {
        doc.Objects.AddPoint(pnt3d.Item2);
        Plane plane = Plane.WorldXY;
        plane.Origin = pnt3d.Item2;
        doc.Objects.AddText(pnt3d.Item1, plane, charHeight.CurrentValue, "Arial bold", false, false);
      }
      // Intermediate points only contribute labels; the reported length spans the first and last
      // points.
      return MeasureCurve(doc, crvObj.CurveGeometry, measurePnts[0].Item2, measurePnts[measurePnts.Count - 1].Item2, optShortestPath.CurrentValue);
    }

    /// <summary>
    /// Builds the label "&lt;to last&gt; &lt;unit&gt; (&lt;to first&gt; &lt;unit&gt;)" with two
    /// decimals, using Measure for both distances.
    /// </summary>
    private string GetMeasureString(Rhino.RhinoDoc doc, Curve curve,
        List<Tuple<string, Point3d>> measurePnts, bool useShortestPath,
        Point3d currentPoint)
    {
      string unit = doc.GetUnitSystemName(true, false, true, true);
      if (measurePnts.Count == 0)
        return "0.00 " + unit + " (0.00 " + unit + ")";
      double endLength = Measure(curve, measurePnts[measurePnts.Count - 1].Item2, currentPoint, useShortestPath);
      double startLength = Measure(curve, measurePnts[0].Item2, currentPoint, useShortestPath);
      string measureString = endLength.ToString("F2") + " " + unit;
      measureString += " (" + startLength.ToString("F2") + " " + unit + ")";
      return measureString;
    }

    /// <summary>
    /// Maps both points to curve parameters and returns the curve length between them, or 0 if
    /// either projection fails. Swapping the parameters keeps the interval increasing, so the
    /// result does not depend on point order.
    /// </summary>
    private static double Measure(Curve curve, Point3d begin, Point3d end,
        bool shortestPath)
    {
      double beginT;
      if (!curve.ClosestPoint(begin, out beginT))
        return 0.0;
      double endT;
      if (!curve.ClosestPoint(end, out endT))
        return 0.0;
      if (endT < beginT)
        Utility.Swap(ref beginT, ref endT);
      if (curve.IsClosed && shortestPath)
      {
        // Length of the way round through the seam: start of domain to beginT, plus endT to end of
        // domain. Example: on a closed curve 100 long with the points at lengths 10 and 90, this
        // gives 20 against 80 for the direct span.
        double dist1 = curve.GetLength(new Interval(curve.Domain.Min, beginT))
            + curve.GetLength(new Interval(endT, curve.Domain.Max));
        double dist2 = curve.GetLength(new Interval(beginT, endT));
        if (dist1 <= dist2)
          return dist1;
        return dist2;
      }

      return curve.GetLength(new Interval(beginT, endT));
    }

    /// <summary>
    /// Final report, using the same Measure rule as the live labels but with three decimals instead
    /// of two.
    /// </summary>
    private static Result MeasureCurve(Rhino.RhinoDoc doc, Curve curve, Point3d begin, Point3d end, bool shortestPath)
    {
      double dist = Measure(curve, begin, end, shortestPath);
      Rhino.RhinoApp.WriteLine("Length measured on the curve: " + dist.ToString("F3") + " " + doc.GetUnitSystemName(true, false, true, true));
      return Result.Success;
    }
  }
}
