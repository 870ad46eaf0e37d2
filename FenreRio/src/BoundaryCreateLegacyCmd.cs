/*
 * Creates a boundary node from a chain picked the older way. The chain and its up-nodes come from
 * ChainCreateLegacyCmd, and the user is asked about automatic up-nodes, with the smooth and notch
 * choices remembered in Settings. The chain is then closed at an intersection between its first
 * and last curves. GetUsedIntersection finds those intersections and takes one without asking when
 * CanAutoselectIsection allows it; otherwise the user picks one. The closed chain becomes a
 * BoundaryNode and its unused up-nodes are dropped. If evaluation succeeds, it is registered,
 * selected and moved to the top of the draw order.
 */
using System.Collections.Generic;
using System.IO;
using IxdeTo;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Command = Rhino.Commands.Command;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("b7c93c60-6b34-476b-a0bd-0a7fc6e76b02")]
  public class BoundaryCreateLegacyCmd : ExceptionSafeCommand
  {
    private static BoundaryCreateLegacyCmd _instance;
    private const string AddSmoothKey = "boundary-create-legacy-addsmooth-key";
    private const string AddNotchKey = "boundary-create-legacy-addnotch-key";
    public BoundaryCreateLegacyCmd()
    {
      _instance = this;
    }

    public static BoundaryCreateLegacyCmd Instance => _instance;

    protected override string CommandContextHelpUrl
    {
      get { return Path.Combine(Utility.DocPath, "Pattern", "chain.html#legacy"); }
    }

    public override string EnglishName => "J_BoundaryCreateLegacy";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var upNodes = new List<DependantNode>();

      var nodeLocker = NodeLocker.ThisType(doc, typeof(BoundaryNode));

      var core = ChainCreateLegacyCmd.GetChainCore(doc, mode, ref upNodes);
      // A null core is treated as a cancel; the lock is released by hand on each early return
      // because no finally block guards it.
      if (core == null)
      {
        nodeLocker.Dispose();
        return Result.Cancel;
      }

      // The last stored choices serve as defaults and are written back only when the up-node
      // dialog is not cancelled.
      bool addSmooth = Settings.GetBool(AddSmoothKey, false);
      bool addNotch = Settings.GetBool(AddNotchKey, false);
      if (!ChainCreateLegacyCmd.AskAutomaticUpNodes(doc, core, ref upNodes, ref addSmooth, ref addNotch))
      {
        nodeLocker.Dispose();
        return Result.Cancel;
      }
      Settings.SetBool(AddSmoothKey, addSmooth);
      Settings.SetBool(AddNotchKey, addNotch);

      // The lock covers only the picking steps; closing and evaluating the boundary run without
      // it.
      nodeLocker.Dispose();

      System.Guid firstId = default, lastId = default;
      if (!core.RetrieveFirstAndLast(out firstId, out lastId))
      {
        RhinoApp.WriteLine(I18n.Tr("Cannot close boundary"));
        return Result.Failure;
      }

      // Create a fake curve for intersections
      var chainCurveNode = new ChainCurveNode();
      // This chain curve is used only for intersection selection, where CanAutoselectIsection
      // checks it for self-intersections; the throwaway ChainCurveNode exists just for this call.
      var curve = core.CreateGeometry(doc, "", chainCurveNode);
      var selectedIsect = GetUsedIntersection(doc, core, firstId, lastId, curve);

      // A null result means the end curves do not intersect; the chain is then left open and still
      // turned into a boundary, and only a failed CloseBoundary stops the command.
      if (selectedIsect != null && !core.CloseBoundary(doc, selectedIsect.ParameterA, selectedIsect.ParameterB))
      {
        RhinoApp.WriteLine(I18n.Tr("Cannot close boundary"));
        return Result.Failure;
      }

      var boundaryNode = ChainCurveNode.FromChainCore<BoundaryNode>(doc, core, upNodes);
      boundaryNode.RemoveUnusedUpNodes();

      if (boundaryNode.EvaluateNode(""))
      {
        NodeRegistry.RegisterNode(boundaryNode);
        doc.Objects.Select(boundaryNode.RhinoId);

        var obj = Utility.FindObject(doc, boundaryNode.RhinoId);
        // A display order equal to the object count is at least as high as any other object's
        // index, so the boundary draws on top.
        obj.Attributes.DisplayOrder = doc.Objects.Count; // Put it on top
        obj.CommitChanges();
        doc.Views.Redraw();

        return Result.Success;
      }

      return Result.Failure;
    }

    /// <summary>
    /// Intersects the chain's first and last curves using the model tolerance and returns null when
    /// they do not meet. If CanAutoselectIsection accepts a candidate, it is returned at once.
    /// Otherwise the user clicks among snap points placed on curve A, and each click near a
    /// candidate moves the selection until the loop ends. The result is the intersection whose
    /// ParameterA is nearest the chosen point's parameter. For example, with candidates at t=0.2
    /// and t=0.8 and a chosen point at t=0.75, the one at 0.8 is returned.
    /// </summary>
    private IntersectionEvent GetUsedIntersection(RhinoDoc doc, ChainCore core, System.Guid idCurveA, System.Guid idCurveB, Curve cachedTrail)
    {
      var rhinoObjA = Utility.FindObject(doc, idCurveA);
      var rhinoObjB = Utility.FindObject(doc, idCurveB);

      var crvA = rhinoObjA.Geometry as Curve;
      var crvB = rhinoObjB.Geometry as Curve;

      CurveIntersections curveIsects;
      if (!FastIntersection.CurveCurve(crvA, crvB, doc.ModelAbsoluteTolerance, doc.ModelAbsoluteTolerance, out curveIsects))
      {
        return null;
      }

      int isectIdx;
      if (CanAutoselectIsection(core, curveIsects, cachedTrail, out isectIdx))
      {
        return curveIsects[isectIdx];
      }

      var pts = new List<Point3d>();
      foreach (var c in curveIsects)
      {
        pts.Add(crvA.PointAt(c.ParameterA));
      }

      // The first intersection is preselected, so pressing Enter straight away uses it.
      Point3d selectedPoint = pts[0];

      using (GetPoint gp = new GetPoint())
      {

        gp.SetCommandPrompt(I18n.Tr("Please select the intersection to use for the boundary creation"));
        gp.AddSnapPoints(pts.ToArray());
        gp.AcceptNothing(true);
        gp.DynamicDraw += (s, e) =>
          {
            e.Display.DrawPoint(selectedPoint, PointStyle.RoundControlPoint, 5, System.Drawing.Color.White);
            e.Display.DrawPoints(pts, PointStyle.RoundSimple, 5, System.Drawing.Color.White);
          };

        while (gp.Get() == GetResult.Point)
        {
          var nuPoint = gp.Point();
          // Clicks farther than 0.1 from every candidate are ignored and keep the previous
          // selection.
          if (pts.FindIndex(x => x.DistanceTo(nuPoint) < 0.1) >= 0)
          {
            selectedPoint = nuPoint;
          }
        }
      }

      double t;
      if (crvA.ClosestPoint(selectedPoint, out t))
      {
        int bestIdx = 0;
        double bestVal = System.Math.Abs(curveIsects[0].ParameterA - t);
        for (int i = 1; i < curveIsects.Count; i++)
        {
          double val = System.Math.Abs(curveIsects[i].ParameterA - t);
          if (val < bestVal)
          {
            bestVal = val;
            bestIdx = i;
          }
        }
        return curveIsects[bestIdx];
      }

      // Reached only when the chosen point cannot be projected onto curve A; the first
      // intersection is then used.
      return curveIsects[0];
    }

    /// <summary>
    /// A single intersection is always accepted. With exactly two, automatic choice is refused when
    /// the last link's node also appears in an earlier link. Otherwise the first intersection lying
    /// within 0.1 of a self-intersection of the chain curve is chosen. Any other count, or no
    /// match, returns false with isectIdx set to -1.
    /// </summary>
    private bool CanAutoselectIsection(ChainCore core, CurveIntersections isects, Curve cachedTrail, out int isectIdx)
    {
      if (isects.Count == 1)
      {
        isectIdx = 0;
        return true;
      }
      else if (isects.Count == 2)
      {
        var lastLink = core.Links[core.Links.Count - 1];
        int curveACnt = 0;
        for (int i = 0; i < core.Links.Count - 1; i++)
        {
          if (core.Links[i].ThisNode == lastLink.ThisNode)
          {
            curveACnt++;
          }
        }

        // The self-intersection tolerance is a fixed 0.01, not the document tolerance.
        var selfIsects = Intersection.CurveSelf(cachedTrail, 0.01);
        if (curveACnt > 0)
        {
          isectIdx = -1;
          return false;
        }
        for (int i = 0; i < isects.Count; i++)
        {
          Point3d pt = isects[i].PointA;
          for (int j = 0; j < selfIsects.Count; j++)
          {
            if (pt.EpsilonEquals(selfIsects[j].PointA, 0.1))
            {
              isectIdx = i;
              return true;
            }
          }
        }
      }
      isectIdx = -1;
      return false;
    }
    }
}
