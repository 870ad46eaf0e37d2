/*
 * Builds one curve from points the user picks, mixing straight line segments and smooth
 * interpolated degree-3 stretches. The PointType toggle picks the mode. Finished pieces go into a
 * list, and the points that made each piece go into a parallel list so Undo can reopen it.
 * Pressing Enter ends input, and any open curve stretch is closed off. All pieces are then joined
 * into a PolyCurve, added to the document and registered as a node.
 */
using IxdeTo;
using Rhino;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Geometry.Intersect;
using Rhino.DocObjects;
using System.Linq;

namespace FenreRio
{
  [Guid("d6c1b29d-b245-4118-b462-e6e6f723db7e")]
  public class PolylineCreateCmd : ExceptionSafeCommand
  {
    private static PolylineCreateCmd _instance;
    public PolylineCreateCmd()
    {
      _instance = this;
    }

    public static PolylineCreateCmd Instance
    {
      get { return _instance; }
    }

    public override string EnglishName
    {
      get { return "J_PolylineCreate"; }
    }

    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Utility\\basecurve.html#polyline";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var inputLoop = true;
      // False means straight segments and true means interpolated curve points; switching it also
      // closes the current stretch, as the Option branch shows.
      var optCurvePoint = new OptionToggle(false, "Angle", "Curve");

      var polyline = new List<Curve>();
      var currentPoints = new List<Point3d>();
      var previewColor = NodeSettings.PreviewColor;
      var pointsForPolyline = new List<Point3d[]>();


      using (var gp = new GetPoint())
      {
        gp.SetCommandPrompt(I18n.Tr("Please select where to place the next polyline point"));
        gp.AcceptUndo(true);
        gp.AcceptNothing(true);
        // The preview shows the finished pieces, the pending points and a rubber band to the
        // cursor: an interpolated curve through the pending points plus the cursor in curve mode,
        // or a line from the first pending point in line mode.
        gp.DynamicDraw += (sender, evt) =>
        {
          foreach (var curve in polyline)
          {
            evt.Display.DrawCurve(curve, previewColor);
          }

          for (int i = 0; i < currentPoints.Count; i++)
          {
            evt.Display.DrawPoint(currentPoints[i], previewColor);
          }

          if (currentPoints.Count > 0)
          {
            if (optCurvePoint.CurrentValue)
            {
              var pts = new List<Point3d>(currentPoints);
              pts.Add(evt.CurrentPoint);
              evt.Display.DrawCurve(MathHelper.CreateInterpolatedCurve(pts, 3, CurveKnotStyle.Uniform), previewColor);
            }
            else
            {
              evt.Display.DrawLine(currentPoints[0], evt.CurrentPoint, previewColor);
            }
          }
        };

        // Add the option to the method at runtime
        var options = gp.AddOptionToggle(I18n.Tr("PointType"), ref optCurvePoint);

        while (inputLoop)
        {
          var result = gp.Get();
          if (result == GetResult.Point)
          {
            var currentPoint = gp.Point();
            currentPoints.Add(currentPoint);
            gp.SetBasePoint(currentPoint, true);
            // In line mode each second point completes a segment. For example, after picking A
            // then B, the segment A-B is stored, the pair [A, B] is kept for Undo, and only B
            // stays pending as the start of the next segment.
            if(optCurvePoint.CurrentValue == false && currentPoints.Count > 1)
            {
              polyline.Add(new LineCurve(currentPoints[0], currentPoints[1]));
              pointsForPolyline.Add(currentPoints.ToArray());
              currentPoints.RemoveAt(0);
            }
          }
          else if (result == GetResult.Option)
          {
            //Preventing changing option if we have not yet created the polyline
            if (gp.OptionIndex() == options && optCurvePoint.CurrentValue == false && currentPoints.Count > 1)
            {
              // The toggle has already flipped by the time Option is returned, so reaching here
              // means it went from curve to line mode with at least two curve points pending;
              // those points become one interpolated curve and its last point starts the next
              // segment.
              var curve = MathHelper.CreateInterpolatedCurve(currentPoints, 3, CurveKnotStyle.Uniform);
              if (curve != null)
              {
                polyline.Add(curve);
              }
              pointsForPolyline.Add(currentPoints.ToArray());
              //Fixup curve, to allow for new curve to be connected
              var currPt = currentPoints[currentPoints.Count - 1];
              currentPoints.Clear();
              currentPoints.Add(currPt);
            }
          }
          else if (result == GetResult.Undo)
          {
            // Undo first drops the newest pending point. Only when that leaves nothing pending is
            // the last finished piece reopened.
            if (currentPoints.Count > 0)
              currentPoints.RemoveAt(currentPoints.Count - 1);
            
            if (polyline.Count != 0 && currentPoints.Count == 0)
            {
              var selCrv = polyline[polyline.Count - 1];
              var pts = pointsForPolyline[pointsForPolyline.Count - 1];

              polyline.RemoveAt(polyline.Count - 1);
              pointsForPolyline.RemoveAt(pointsForPolyline.Count - 1);

              // A reopened line segment gives back only its start point and returns to line mode.
              // For A-B this leaves [A] pending.
              if (selCrv is LineCurve)
              {
                currentPoints.Add(pts[0]);
                optCurvePoint.CurrentValue = false;
              }
              else
              {
                // A reopened curve gives back every point but its last and returns to curve mode,
                // so the user keeps editing that stretch.
                currentPoints.AddRange(pts);
                currentPoints.RemoveAt(currentPoints.Count - 1);
                optCurvePoint.CurrentValue = true;
              }

            }
          }
          else if (result == GetResult.Cancel)
          {
            // Cancel leaves the document unchanged.
            pointsForPolyline.Clear();
            inputLoop = false;
            return Result.Cancel;
          }
          else
          {
            // Enter, or any other result, ends input and keeps what was built.
            inputLoop = false;
          }
        }
      }

      // Only curve mode can leave more than one point pending, since line mode keeps just one, so
      // this closes an open curve stretch.
      if (currentPoints.Count > 1)
      {
        var lastCrv = MathHelper.CreateInterpolatedCurve(currentPoints, 3, CurveKnotStyle.Uniform);
        polyline.Add(lastCrv);
      }

      // With no pieces there is nothing to add, for example after one point and then Enter.
      if (polyline.Count == 0)
        return Result.Nothing;

      //Create a polycurve
      var resCrv = new PolyCurve();
      foreach (var curve in polyline)
      {
        resCrv.Append(curve);
      }
      var genId = doc.Objects.Add(resCrv);
      var obj = Utility.FindObject(doc, genId);

      // The new object is registered as a node so the pattern tools can use it.
      var node = NodeRegistry.AcquireNode(doc, obj, true);

      doc.Views.Redraw();

      return Result.Success;

    }
  }
}
