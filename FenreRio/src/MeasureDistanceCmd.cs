/*
 * Measures the straight distance between two picked points and reports the absolute X and Y
 * components as well. Both picks use the graded-line pinning conduit's extra snapping and draw a
 * crosshair at the cursor. The second pick also previews a line from the first point with a live
 * label. After the second pick, the total, X and Y distances are written to the command line. Any
 * Z difference is included in the total but not listed on its own.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using p = System.Drawing;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("edfdb657-ea8e-4b02-a478-833493c0e5a1")]
  public class MeasureDistanceCmd : ExceptionSafeCommand
  {
    public MeasureDistanceCmd()
    {
      Instance = this;
    }

    ///<summary>The only instance of the MeasureDistanceCmd command.</summary>
    public static MeasureDistanceCmd Instance { get; private set; }

    public override string EnglishName { get { return "J_MeasureDistance"; } }

    protected override string CommandContextHelpUrl { get { return Path.Combine(Utility.DocPath, "Utility", "measurecurve.html#measurepoints"); } }

    protected override Rhino.Commands.Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // Clears the selection so existing selections don't interfere with the picks.
      doc.Objects.UnselectAll();

      Point3d fstPoint = new Point3d();
      using (GetPoint c = new GetPoint())
      {
        c.SetCommandPrompt(I18n.Tr("Please select start point"));
        // Add additional point snapping to this Get
        GradedLinePinningConduit.Acquire(doc).SnapInput(c);
        
        p.Color crossColor = p.Color.WhiteSmoke;
        c.DynamicDraw += (sender, evt) => UXUtils.DrawCrosshair(evt.Viewport, evt.CurrentPoint, crossColor, evt.Display);
        if (c.Get() != GetResult.Point)
          return Result.Cancel;
        fstPoint = c.Point();
      }
      Point3d secPoint = new Point3d();
      using (GetPoint c = new GetPoint())
			{
				// Unit System Name
				string unitSys = doc.GetUnitSystemName(true, false, false, true);
        // Add additional point snapping to the derivated Get
        GradedLinePinningConduit.Acquire(doc).SnapInput(c);
        
        // Makes the first point the base for the second pick, and the true argument shows the
        // running distance in the status bar.
        c.SetBasePoint(fstPoint, true);
        c.SetCommandPrompt(I18n.Tr("Select second point to measure"));
        p.Color crossColor = p.Color.WhiteSmoke;
        c.DynamicDraw += (sender, evt) => 
        {
          UXUtils.DrawCrosshair(evt.Viewport, evt.CurrentPoint, crossColor, evt.Display);
          Point3d curPoint = evt.CurrentPoint;
                Line measureLine = new Line(fstPoint, curPoint);
                // X and Y are shown as absolute values, so direction doesn't matter. Going from
                // (0,0) to (-3,4) reads 5.000 (x = 3.000, y = 4.000).
                Vector3d dist = new Vector3d(curPoint - fstPoint);
          string measureString = measureLine.Length.ToString("F3") + " " + unitSys;
          measureString += " (x = " + Math.Abs(dist.X).ToString("F3") + " " + unitSys + ", ";
          measureString += "y = " + Math.Abs(dist.Y).ToString("F3") + " " + unitSys + ")";
          p.Point pnt = evt.Viewport.ScreenToClient(Cursor.Position);
          // Text is placed 10 pixels right of and 20 pixels above the cursor in client
          // coordinates.
          Point2d dynamicTextPosition = new Point2d(pnt.X + 10, pnt.Y - 20);
          evt.Display.DrawPoint(fstPoint, p.Color.Blue);
          evt.Display.DrawLine(measureLine, p.Color.DarkBlue);
          evt.Display.Draw2dText(measureString, crossColor,
              dynamicTextPosition, false, Utility.ScalePixels(16), "Arial bold");
        };
        if (c.Get() != GetResult.Point)
          return Result.Cancel;
        secPoint = c.Point();
			}

      // Recomputed from the final points, because the preview values exist only inside the draw
      // callback.
      Vector3d dist = new Vector3d(secPoint - fstPoint);

      RhinoApp.WriteLine(I18n.Tr("Measured distance") + ": " + dist.Length.ToString("F3") + " " + doc.GetUnitSystemName(true, false, false, true));
      RhinoApp.WriteLine(I18n.Tr("X distance") + ": " + Math.Abs(dist.X).ToString("F3") + " " + doc.GetUnitSystemName(true, false, false, true));
      RhinoApp.WriteLine(I18n.Tr("Y distance") + ": " + Math.Abs(dist.Y).ToString("F3") + " " + doc.GetUnitSystemName(true, false, false, true));

      return Result.Success;
    }
  }
}
