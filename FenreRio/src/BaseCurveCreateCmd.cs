/*
 * Lets the user click points for a base curve that is interpolated through them. The Corner option
 * splits the curve into separately interpolated runs that meet at a shared point. Picking stops on
 * Enter or when the first point is picked again. The runs are then joined, optionally extended at
 * both ends by a saved amount, added to the document and registered with NodeRegistry, and undo
 * can step back across corners.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("b194f65b-8f4a-43b8-b38d-6db010a4ea9a")]
#pragma warning disable CS0618 // Type or member is obsolete
  public class BaseCurveCreateCmd : ExceptionSafeCommand
#pragma warning restore CS0618 // Type or member is obsolete
  {
    private static BaseCurveCreateCmd _instance;
    private const string ExtendAmountKey = "extend-amount";

    public BaseCurveCreateCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the BaseCurveCreateCmd command.</summary>
    public static BaseCurveCreateCmd Instance => _instance;

    /// <summary>
    /// Returns the english command name.
    /// </summary>
    public override string EnglishName => "J_BaseCurveCreate";

    protected override string CommandContextHelpUrl => IxdeTo.Utility.DocPath + @"\Utility\basecurve.html";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // points holds every accepted pick, currentCurvePoints the run being drawn, segments the
      // finished runs, and pointCount each finished run's point count, which undo needs to restore
      // that run; stacks enumerate and copy newest first.
      var points = new Stack<Point3d>();
      var currentCurvePoints = new Stack<Point3d>();
      var segments = new Stack<Curve>();
      var pointCount = new Stack<int>();

      var toggle = new OptionToggle(false, "No", "Yes");
      // The extend amount is limited to zero or more.
      var extendAmount = new OptionDouble(Settings.GetDouble(ExtendAmountKey, 0.0), true, 0);

      bool getLoop = true;
      while (getLoop)
      {
        // A new GetPoint on each pass means the dynamic-draw handler is attached to that get only.
        using (var gp = new GetPoint())
        {
          gp.SetCommandPrompt(I18n.Tr("Please select point"));
          gp.AddOptionToggle("Corner", ref toggle);
          gp.AddOptionDouble("ExtendBy", ref extendAmount);
          gp.AcceptUndo(true);
          gp.AcceptNothing(true);

          if (points.Count > 0)
            gp.SetBasePoint(points.Peek(), true);

          if (points.Count > 0)
          {
            gp.AddSnapPoints(points.ToArray());

            // The preview draws the finished runs, all picks, and the current run extended to the
            // cursor, unless the cursor sits on the run's last point.
            gp.DynamicDraw += (sender, e) =>
            {
              var curvePointsList = new List<Point3d>();
              foreach (var p in currentCurvePoints.Reverse())
                curvePointsList.Add(p);

              var count = curvePointsList.Count;
              if (count > 0)
              {
                if (!curvePointsList[count - 1].Equals(e.CurrentPoint))
                  curvePointsList.Add(e.CurrentPoint);
              }

              var color = NodeSettings.PreviewColor;

              foreach (var segment in segments)
                e.Display.DrawCurve(segment, color);

              foreach (var p in points)
                e.Display.DrawPoint(p, color);

              if (curvePointsList.Count > 1)
              {
                var curve = CreateCurve(curvePointsList);
                if (curve != null)
                  e.Display.DrawCurve(curve, color);
              }
            };
          }

          var res = gp.Get();
          if (res == GetResult.Point)
          {
            var pt = gp.Point();

            // A pick equal to the previous one is ignored.
            if (points.Count == 0 || pt != points.Peek())
            {
              currentCurvePoints.Push(pt);
              points.Push(pt);

              // With Corner on, the run up to and including this point becomes a segment, and the
              // point also starts the next run so that adjacent runs share it; the toggle then
              // resets.
              if (toggle.CurrentValue && currentCurvePoints.Count > 1)
              {
                segments.Push(CreateCurve(new List<Point3d>(currentCurvePoints.ToArray())));
                pointCount.Push(currentCurvePoints.Count);
                currentCurvePoints.Clear();
                currentCurvePoints.Push(pt);
                toggle.CurrentValue = false;
              }
            }

            if (points.Count > 1)
            {
              // points.Last() is the bottom of the stack, which is the first pick, so picking it
              // again ends the loop.
              if (pt == points.Last())
                getLoop = false;
            }
          }
          else if (res == GetResult.Option)
            continue;
          else if (res == GetResult.Undo)
          {
            if (points.Count > 0)
            {
              points.Pop();
              currentCurvePoints.Pop();
              // Undoing a corner point empties the run, so the previous segment is dropped and its
              // other points are pushed back, oldest first. Example: picks A and B, then C with
              // Corner on, then undo leave the run A, B with B on top.
              if (currentCurvePoints.Count == 0 && segments.Count > 0)
              {
                int count = pointCount.Pop();
                segments.Pop();

                for (int i = 0; i < count - 1; i++)
                {
                  currentCurvePoints.Push(points.ToArray()[count - 2 - i]);
                }
              }
            }
          }
          else if (res == GetResult.Cancel)
          {
            points.Clear();
            getLoop = false;
            return Result.Cancel;
          }
          else
            getLoop = false;
        }
      }

      // Ending with fewer than two picks produces nothing.
      if (points.Count < 2)
        return Result.Cancel;

      Settings.SetDouble(ExtendAmountKey, extendAmount.CurrentValue);

      var lastSegment = currentCurvePoints.ToList();
      var objId = Guid.Empty;
      Curve newCurve;
      // Exactly two picks give a straight line from the first pick to the second.
      if(points.Count == 2)
      {
        var end = points.Pop();
        newCurve = new LineCurve(points.Pop(), end);
      }
      else
      {
        // Reversing turns the newest-first copy of the stack into pick order before the last run
        // is interpolated.
        lastSegment.Reverse();
        if (lastSegment.Count > 1)
          segments.Push(CreateCurve(lastSegment));
        if (segments.Count != 1)
        {
          // With several runs, they are joined in creation order, and the first joined result is
          // reversed and used.
          newCurve = Rhino.Geometry.Curve.JoinCurves(segments.Reverse())[0];
          newCurve.Reverse();
        }
        else
        {
          newCurve = segments.Pop();
        }
      }

      if (extendAmount.CurrentValue != 0)
        newCurve = newCurve.ExtendCurveBothSides(extendAmount.CurrentValue);

      if (newCurve != null)
        objId = doc.Objects.AddCurve(newCurve);

      doc.Views.Redraw();

      // Guid.Empty here means the curve was null or could not be added.
      if (objId == Guid.Empty)
      {
        Logger.Error("Failed to add curve to document");
        return Result.Failure;
      }

      var rhObj = Utility.FindObject(doc, objId);
      NodeRegistry.AcquireNode(doc, rhObj, true);

      return Result.Success;
    }

    /// <summary>
    /// Needs at least two points and returns null otherwise.
    /// </summary>
    static Curve CreateCurve(List<Point3d> pts)
    {
      if (pts.Count < 2)
        return null;

      var ptList = new Point3dList(pts);
      return CrispinInterpolator.ConvertToBSpline(ptList);
    }
  }
}
