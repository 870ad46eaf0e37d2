/*
 * Removes corner points from a curve by merging the two segments on either side of each picked
 * corner into one rebuilt curve. BuildSegmentHelper splits the curve into segments and records a
 * SegmentPoint for each joint between neighbours, holding the indices of the segments before and
 * after it. Each pick calls RemovePoint, which merges that pair into the earlier slot, nulls the
 * later slot and repoints the remaining SegmentPoints. When the user ends picking, the null slots
 * are dropped and the rest are joined to replace the original curve.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("66b5b80e-e01d-4b75-9610-1acc36b52d51")]
  public class CurveRebuildBySegmentCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// Stores the constructed command in _instance, which Instance returns.
    /// </summary>
    public CurveRebuildBySegmentCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the PatternCurveRebuildBySegment command.</summary>
    private static CurveRebuildBySegmentCmd _instance;

    public static CurveRebuildBySegmentCmd Instance
    {
      get { return _instance; }
    }

    ///<returns>The command name as it appears on the Rhino command line.</returns>
    public override string EnglishName
    {
      get { return "J_CrvRebuildBySegs"; }
    }

    protected override string CommandContextHelpUrl
    {
      get { return IxdeTo.Utility.DocPath + @"\Utility\crvedit.html#remove"; }
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {

      Curve crv;
      Guid crvId;
      using (CustomGetObject go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(I18n.Tr("Please select the curve you want to remove corner points"));
        GetResult gr = go.Get();
        if (gr != GetResult.Object)
          return Result.Failure;
        crvId = go.Obj.Id;
        crv = go.Obj.Geometry as Curve;
      }
      doc.Objects.UnselectAll();
      doc.Views.Redraw();

      List<Curve> segments = new List<Curve>();
      // segments is filled through ref with one entry per segment, so indices stored in
      // SegmentPoint refer to positions in this list.
      List<SegmentPoint> segmentPt = BuildSegmentHelper(ref segments, crv);
      // A single segment has no joints, so there is nothing to remove.
      if (segments.Count == 1)
      {
        RhinoApp.WriteLine(I18n.Tr("Selected curve has no corner points"));
        return Result.Failure;
      }

      using (var gp = new GetPoint())
      {
        gp.SetCommandPrompt(I18n.Tr("Select the point to remove"));
        gp.AcceptNothing(true);
        foreach (var sPt in segmentPt)
        {
          // The corners are snap points so that a pick lands exactly on a corner; RemovePoint
          // accepts only points within 0.01 of one.
          gp.AddSnapPoint(sPt.Point);
        }
        gp.DynamicDraw += (sender, evt) =>
          {
            Color previewColor = NodeSettings.PreviewColor;
            foreach (var c in segments)
            {
              if (c != null)
                evt.Display.DrawCurve(c, previewColor);
            }
            foreach (var sPt in segmentPt)
              evt.Display.DrawPoint(sPt.Point, previewColor);
          };

        GetResult res = gp.Get();
        // Each pick removes at most one corner; a pick that is not near any remaining corner
        // changes nothing.
        while (res == GetResult.Point)
        {
          RemovePoint(gp.Point(), ref segmentPt, ref segments);
          res = gp.Get();
        }
        // Cancel leaves the document untouched; pressing Enter or any other ending result applies
        // the removals made so far.
        if (res == GetResult.Cancel)
          return Result.Failure;

      }

      // Null slots are left by merges; removing them from the end keeps the earlier indices valid
      // during the loop.
      for (int i = segments.Count - 1; i >= 0; i--)
      {
        if (segments[i] == null)
        {
          segments.RemoveAt(i);
        }
      }
      var polycrv = GeometryUtility.JoinCurves(segments, 0.01, false);
      doc.Objects.Replace(crvId, polycrv[0]);
      doc.Views.Redraw();
      return Result.Success;
    }

    private static bool RemovePoint(Point3d pt, ref List<SegmentPoint> segpts, ref List<Curve> curves)
    {
      int cornerPt = -1;
      for (int i = 0; i < segpts.Count; i++)
      {
        SegmentPoint cp = segpts[i];
        if (pt.EpsilonEquals(cp.Point, 0.01))
        {
          cornerPt = i;
          break;
        }
      }

      if (cornerPt < 0)
        return false;

      SegmentPoint sp = segpts[cornerPt];
      segpts.RemoveAt(cornerPt);

      // Example: merging segments with 2 and 4 control points gives a degree-3 rebuild with 6
      // control points; the true argument asks Rebuild to keep the end tangents.
      var nc0 = curves[sp.Prev].ToNurbsCurve();
      var nc1 = curves[sp.Next].ToNurbsCurve();

      List<Curve> crvs = new List<Curve>()
        {
          nc0, nc1
        };
      var joinedCurves = GeometryUtility.JoinCurves(crvs, 0.01, false);
      var rebuiltCurve = joinedCurves[0].Rebuild(nc0.Points.Count + nc1.Points.Count, 3, true);

      // The merged curve goes into the earlier slot and the later slot is nulled instead of
      // removed, so the indices held by other SegmentPoints stay valid.
      curves[sp.Prev] = rebuiltCurve;
      curves[sp.Next] = null;

      // Example: with segments 0, 1 and 2 and corners (0,1) and (1,2), removing the first corner
      // leaves curves[1] null, and this loop turns the second corner into (0,2), so removing it
      // later merges slots 0 and 2.
      foreach (var cp in segpts)
      {
        if (cp.Next == sp.Next)
          cp.Next = sp.Prev;
        if (cp.Prev == sp.Next)
          cp.Prev = sp.Prev;
      }

      return true;
    }

    private static List<SegmentPoint> BuildSegmentHelper(ref List<Curve> segs, Curve polycrv)
    {
      Curve[] segments = polycrv.DuplicateSegments();
      var segmentPoints = new List<SegmentPoint>();

      for (int i1 = 0; i1 < segments.Length; i1++)
      {
        Curve c = segments[i1];
        segs.Add(c);

        // Only joints between neighbouring segments are recorded; the end of the last segment is
        // not a corner.
        if (i1 < segments.Length - 1)
        {
          SegmentPoint sPt = new SegmentPoint
          {
            Point = c.PointAtEnd,
            Prev = i1,
            Next = i1 + 1
          };
          segmentPoints.Add(sPt);
        }
      }

      return segmentPoints;
    }

    /// <summary>
    /// A mutable class, so RemovePoint's updates change the SegmentPoint objects held in the shared
    /// list.
    /// </summary>
    private class SegmentPoint
    {
      public Point3d Point;
      public int Prev;
      public int Next;
    }
  }
}
