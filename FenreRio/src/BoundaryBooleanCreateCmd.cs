/*
 * Builds boundary nodes from the regions that Rhino's CurveBoolean finds among picked curves. The
 * user picks at least two curves while certain node semantics are locked. The picks are then
 * selected, and CurveBoolean runs as a script that outputs curves and keeps its input. Each
 * resulting region curve is broken into segments. A segment that fully overlaps an input curve is
 * mapped to that curve, and a segment crossed inside by an input is split further. The mapping
 * becomes the hints of one BoundaryNode per region. The region curves are then deleted, and in
 * interactive mode boundaries with creation errors may be opened in the chain edit command one by
 * one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace FenreRio
{
  [SuppressMessage("Microsoft.Interoperability", "CA1408:DoNotUseAutoDualMapForDllImport")]
  [CommandStyle(Style.ScriptRunner)]
  public class BoundaryBooleanCreateCmd : ExceptionSafeCommand
  {
    static BoundaryBooleanCreateCmd _instance;

    public BoundaryBooleanCreateCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the BoundaryBooleanCreate command.</summary>
    public static BoundaryBooleanCreateCmd Instance
    {
      get { return _instance; }
    }

    public override string EnglishName => "J_BoundaryBooleanCreate";

    protected override string CommandContextHelpUrl => Path.Combine(IxdeTo.Utility.DocPath, "Pattern", "chain.html#boundary_bool");

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // These semantics are locked only while the user is picking.
      NodeSemantic ns = NodeSemantic.CutBoundary | NodeSemantic.CornerSmooth | NodeSemantic.Cheek | NodeSemantic.ChainCurve | NodeSemantic.SimpleCut | NodeSemantic.Notch | NodeSemantic.Intersection | NodeSemantic.ChainCurve;
      List<CurveObject> curveObjectList = new List<CurveObject>();
      using (NodeLocker.TheseSemantics(doc, ns))
      {
        using (CustomGetObject go = new CustomGetObject(doc, mode))
        {
          go.SetCommandPrompt(I18n.Tr("Select the objects you want to use to identify areas"));
          // At least two objects must be picked, with no upper limit.
          if (go.GetMultiple(2, 0) != Rhino.Input.GetResult.Object)
            return Result.Cancel;
          curveObjectList = new List<CurveObject>(go.ObjectList);
        }
        doc.Objects.UnselectAll();
        //Select all the curves to add to the string, this should aid the boolean operation a lot
        foreach (CurveObject crvObj in curveObjectList)
        {
          doc.Objects.Select(crvObj.Id, true);
        }
      }
      // Delete checking is turned off only for the script run and turned back on right after,
      // whether or not the script succeeds.
      DeleteChecker.Get().DisableChecking();
      // The script acts on the current selection, which is exactly the picked curves.
      bool res = RhinoApp.RunScript(string.Format("-_{0} _Output=_Curves _DeleteInput=_None _CombineRegions=_Yes", "CurveBoolean"), true);
      DeleteChecker.Get().EnableChecking();
      if (!res)
        return Result.Cancel;


      // Objects selected after the script are treated as the region curves it produced. All of
      // them are deleted near the end.
      List<RhinoObject> selectedList = new List<RhinoObject>(doc.Objects.GetSelectedObjects(false, false));
      List<BoundaryNode> insufficientBoundaryNodes = new List<BoundaryNode>(selectedList.Count);

      // If the boolean deleted any input curve, the command stops with Failure. It reports this in
      // a dialog when interactive, otherwise on the command line.
      foreach (CurveObject crvObj in curveObjectList)
      {
        if (crvObj.IsDeleted)
        {
          string msg = I18n.Tr("Please do not toggle DeleteInput option! Use Undo to restore deleted objects");
          if (mode == RunMode.Interactive)
            Dialogs.ShowMessage(msg, I18n.Tr("Unsupported option"));
          else
            RhinoApp.WriteLine(msg);
          return Result.Failure;
        }
      }

      List<BoundaryNode> boundaryNodes = new List<BoundaryNode>();
      foreach (var obj in selectedList)
      {
        // Only PolyCurve and PolylineCurve results are processed. Any other geometry is skipped.
        PolyCurve srcCrv = obj.Geometry as PolyCurve;
        PolylineCurve srcPolyline = obj.Geometry as PolylineCurve;
        if (srcCrv == null && srcPolyline == null)
          continue;
        // This maps a segment index to the id of the input curve that segment fully overlaps.
        Dictionary<int, Guid> segmentsPart = new Dictionary<int, Guid>();
        List<Curve> crv;
        if (srcCrv == null)
          crv = new List<Curve>(srcPolyline.DuplicateSegments());
        else
          crv = new List<Curve>(srcCrv.DuplicateSegments());

        List<Point3d> newSplitPoints = new List<Point3d>();
        List<int> segmentToRemove = new List<int>(crv.Count);
        // crv grows inside this loop because split pieces are appended, so the pieces are visited
        // as well and can be split again by other inputs.
        for (int i = 0; i < crv.Count; i++)
        {
          Curve segment = crv[i];
          bool added = false;
          bool segmentContributed = false;
          foreach (CurveObject inputRhObj in curveObjectList)
          {
            Curve inputCrv = inputRhObj.Geometry as Curve;
            CurveIntersections intersections;
            if (FastIntersection.CurveCurve(segment, inputCrv, out intersections, 0.01))
            {
              // A segment is attributed to at most one input: the first whose overlap length
              // matches the segment's domain length within 0.01.
              if (!segmentContributed)
              {
                foreach (var xEvt in intersections.Where(x => x.IsOverlap))
                {
                  if (RhinoMath.EpsilonEquals(xEvt.OverlapA.Length, segment.Domain.Length, 0.01))
                  {
                    segmentsPart.Add(i, inputRhObj.Id);
                    segmentContributed = true;
                  }
                }
              }

              // Split parameters come from crossing, non-overlap events. Parameters within 0.01 of
              // the segment's ends are dropped, so an input that only touches a segment at a
              // vertex does not split it.
              IEnumerable<double> crvParams = intersections.Where(x => !x.IsOverlap).Select(x => x.ParameterA);
              crvParams = crvParams.Where(t => !RhinoMath.EpsilonEquals(t, segment.Domain.Min, 0.01) && !RhinoMath.EpsilonEquals(t, segment.Domain.Max, 0.01));
              if (crvParams.Count() > 1)
                Logger.Info($"Splitting on {crvParams.Count()} parameters");
              // All interior parameters are used to split. Only the first one's point is recorded
              // for the duplicate check below.
              Curve[] splitted = segment.Split(crvParams);
              if (splitted != null && splitted.Length > 1)
              {
                Point3d splitPoint = segment.PointAt(crvParams.First());
                //If another curve splits this segment in the same exact point, avoid registering an other node twice.
                if (newSplitPoints.Contains(splitPoint))
                {
                  continue;
                }
                newSplitPoints.Add(splitPoint);
                segmentToRemove.Add(i);
                crv.AddRange(splitted);
                added = true;
              }
            }

            // Once a segment has been both split and attributed, no further inputs are checked for
            // it.
            if (added && segmentContributed)
              break;
          }
        }

        //Remove the segment we split from the count
        for (int i = segmentToRemove.Count - 1; i >= 0; i--)
        {
          int index = segmentToRemove[i];
          segmentsPart.Remove(index);
        }

        //First, we process the segments that fully contribute to the boundary's outline
        {
          // One BoundaryNode is built per region curve.
          BoundaryNode boundaryNode = BoundaryNode.Create(doc);
          //Keep track of which curveObject we already have so that we do not register it multiple times
          List<Guid> hintPushed = new List<Guid>();

          // The midpoint of each attributed segment is projected onto its input curve to get a
          // reference parameter on that curve.
          foreach (var pair in segmentsPart)
          {
            Curve segment = crv[pair.Key];
            Point3d samplePoint = segment.PointAt(segment.Domain.Mid);
            Guid curveId = pair.Value;
            RhinoObject associatedRhObj = Utility.FindObject(doc, curveId);
            double parameter;
            (associatedRhObj.Geometry as Curve).ClosestPoint(samplePoint, out parameter, 0.01);

            PatternNode patternNode = NodeRegistry.AcquireNode(doc, associatedRhObj, false);
            // A chain-up node gets a single PushHint per curve id. Other curves get one ChainHint
            // per id. For example, segments with parameters 1.5 and then 3.0 on the same input
            // produce one hint built with 1.5, and 3.0 is then added to that hint's RefParam.
            if (patternNode.IsChainUpNodeType)
            {
              if (hintPushed.Contains(curveId) == false)
              {
                boundaryNode.PushHint(curveId);
                hintPushed.Add(curveId);
              }
            }
            else
            {
              int hintIndex = boundaryNode.Hints.FindIndex(x => x.RhinoId == curveId);
              if (hintIndex == -1)
              {
                ChainCurveNode.ChainHint boundaryHint = new ChainCurveNode.ChainHint(curveId, parameter, true);
                boundaryNode.Hints.Add(boundaryHint);
              }
              else
              {
                boundaryNode.Hints[hintIndex].RefParam.Add(parameter);
              }
            }
          }

          // The node is registered only if evaluation succeeds. Registered nodes with creation
          // errors are also collected for the prompt below.
          if (boundaryNode.EvaluateNode())
          {
            NodeRegistry.RegisterNode(boundaryNode);
            boundaryNodes.Add(boundaryNode);
            if (boundaryNode.HasCreationErrors)
              insufficientBoundaryNodes.Add(boundaryNode);
          }
        }
      }

      foreach (var obj in selectedList)
      {
        doc.Objects.Delete(obj, true);
      }

      // Choosing Yes selects each failed boundary on its own and runs ChainEditCmd by its English
      // name, once per boundary.
      if (mode == RunMode.Interactive && insufficientBoundaryNodes.Count > 0)
      {
        // Check if the user wants to edit all the failed boundaries
        var prompt = I18n.Tr("Resulting boundary has some problems, do you want to manually edit it?");
        var title = I18n.Tr("Broken boundary alert");
        var result = Dialogs.ShowMessage(prompt, title, ShowMessageButton.YesNo, ShowMessageIcon.Question);
        switch (result)
        {
          case ShowMessageResult.No:
            // Do nothing
            break;
          case ShowMessageResult.Yes:
            // Loop over the failed boundaries
            foreach(var n in insufficientBoundaryNodes)
            {
              // Select the failed boundary, which is the only object selected
              doc.Objects.UnselectAll();
              doc.Objects.Select(n.RhinoId, true);
              // Start the edit command
              RhinoApp.RunScript(ChainEditCmd.Instance.EnglishName, false);
            }
            break;
        }
      }

      // A single resulting boundary is left selected. Multiple results leave nothing selected.
      if (boundaryNodes.Count == 1)
        doc.Objects.Select(boundaryNodes[0].RhinoId);

      doc.Views.Redraw();
      return Result.Success;
    }
  }
}
