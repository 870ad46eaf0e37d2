/*
 * Inserts corners into a curve by splitting it at points the user picks and joining the pieces
 * back into one curve that replaces the original. After the curve is chosen, the user picks any
 * number of points constrained to it, pressing Enter to finish, while existing polycurve corners
 * and the new points are shown. Each point becomes a curve parameter through a closest-point
 * search. The curve is split at those parameters, rejoined and given the original domain.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("e0abe001-5b9a-400a-b888-6f4dbabdf6f3")]
  public class CurveInsertCornerCmd : ExceptionSafeCommand
  {
    public CurveInsertCornerCmd()
    {
      // Stores the constructed command in _instance, which Instance returns.
      _instance = this;
    }

    ///<summary>The only instance of the PatternCurveInsertCorner command.</summary>
    private static CurveInsertCornerCmd _instance;

    public static CurveInsertCornerCmd Instance
    {
      get { return _instance; }
    }

    ///<returns>The command name as it appears on the Rhino command line.</returns>
    public override string EnglishName
    {
      get { return "J_CrvInsertCorner"; }
    }

    protected override string CommandContextHelpUrl
    {
      get { return IxdeTo.Utility.DocPath + @"\Utility\crvedit.html#insert"; }
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      RhinoObject obj;
      Curve crv;
      using (var go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(I18n.Tr("Please select the curve to add the corner to"));
        if (go.Get() != GetResult.Object)
          return Result.Cancel;
        obj = go.Obj;
        crv = obj.Geometry as Curve;
      }

      var pts = new List<Point3d>();

      var oldCorners = new List<Point3d>();
      // For a polycurve, the existing corners are the ends of all segments but the last; a
      // polycurve with three segments gives two. Other curve types show no existing corners.
      if (crv is PolyCurve pc)
      {
        for (int i = 0; i < pc.SegmentCount - 1; i++)
        {
          oldCorners.Add(pc.SegmentCurve(i).PointAtEnd);
        }

      }

      using (GetPoint gp = new GetPoint())
      {
        gp.SetCommandPrompt(I18n.Tr("Select the point where to add a corner"));
        gp.Constrain(crv, false);
        // Accepting nothing lets Enter end the picking loop below.
        gp.AcceptNothing(true);
        gp.DynamicDraw += (sender, evt) =>
        {
          Color previewColor = NodeSettings.PreviewColor;
          foreach (var pt in pts)
            evt.Display.DrawPoint(pt, previewColor);
          foreach (var pt in oldCorners)
            evt.Display.DrawPoint(pt, previewColor);
        };

        // Each accepted point is stored and picking continues; Cancel aborts with no change, and
        // any other result, such as Enter, ends the loop.
        GetResult res = GetResult.Point;
        while (res == GetResult.Point)
        {
          res = gp.Get();
          if (res == GetResult.Cancel)
            return Result.Cancel;
          if (res == GetResult.Point)
            pts.Add(gp.Point());
        }
      }

      List<double> crvParams = new List<double>();
      foreach (Point3d pt in pts)
      {
        // Points whose closest-point search fails are skipped; if none succeed, the command
        // cancels.
        if (crv.ClosestPoint(pt, out var t))
          crvParams.Add(t);
      }
      if (crvParams.Count == 0)
        return Result.Cancel;

      var segments = GeometryUtility.Split(crv, crvParams);
      
      var polycrv = GeometryUtility.JoinCurves(new List<Curve>(segments), 0.01, false);
      // Joining must yield exactly one curve; otherwise nothing in the document changes.
      if (polycrv.Length == 0 || polycrv.Length > 1)
      {
        RhinoApp.WriteLine(I18n.Tr("Cannot properly create the geometry"));
        return Result.Failure;
      }
      // Copying the domain keeps the new curve's parameter range the same as the original's.
      polycrv[0].Domain = crv.Domain;

      doc.Objects.Replace(obj.Id, polycrv[0]);
      doc.Views.Redraw();
      return Result.Success;
    }
  }
}
