using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo;
using IxdeTo.Parts;


namespace FenreRio
{
  public enum PartializationMode
  {
    Add,
    Remove
  }

  [Guid("a8c3a5c2-ba49-4e03-9f17-346cd7c52aff")]
  public class PartializeNodeCmd : NodeEditCommand
  {
    /// <summary>
    /// Marks a parameter the user has not picked yet. Every unset check compares against this exact
    /// value.
    /// </summary>
    private const double NoParamT = RhinoMath.UnsetValue;
    private static PartializeNodeCmd _instance;
    protected readonly int Thickness = Utility.ScalePixels(2);
    public PartializeNodeCmd()
    {
      _instance = this;
    }

    /// <summary>
    /// For commands built on this one, which give their mode through their overrides; the single
    /// instance stays the partialize command itself.
    /// </summary>
    protected PartializeNodeCmd(PartializationMode mode)
    {

    }

    public static PartializeNodeCmd Instance => _instance;
    public override string EnglishName => "J_PartializeNode";

    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Utility\\partialization.html";

    protected class PartializationData
    {
      public PatternNode SelNode;
      public Curve CurveToPart;
      public List<Curve> PartialCurves;
      public double StartT;
      public double EndT;
    }

    virtual protected Color SelectedColor => Color.Green;

    /// <summary>
    /// Lets the user pick one or more start/end ranges on a curve and applies them as
    /// partializations. The snapshots are taken before any node is changed, so the change can be
    /// undone.
    /// </summary>
    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      PatternNode selectedNode = null;
      using (var selObj = new CustomGetObject(doc, mode))
      {
        selObj.SetCommandPrompt(I18n.Tr("Please select curve to limit"));
        if (selObj.Get() != GetResult.Object)
          return Result.Cancel;

        selectedNode = selObj.GetNode(true);
        if (selectedNode == null)
        {
          selectedNode = NodeRegistry.AcquireNode(doc, selObj.Obj, false);
        }
      }

      // When the object is not registered, AcquireNode creates a node for it. Only a node that is
      // not valid stops the command.
      if (selectedNode.IsValid == false) 
      {
        RhinoApp.WriteLine(I18n.Tr("Selected dependent entity looks invalid"));
        return Result.Failure;
      }

      var curveToPart = selectedNode.GetFullCurve();
      if (curveToPart == null)
      {
        RhinoApp.WriteLine(I18n.Tr("Object cannot be partialized!"));
        return Result.Failure;
      }

      // Fill undo setting, this will prepare the shared data
      FillUndoSnapshot(selectedNode);
      // Every dependant is snapshotted as well, because changing the selected curve will
      // regenerate them.
      var allAffectedNodes = new HashSet<DependantNode>();
      allAffectedNodes.UnionWith(selectedNode.GetDependants<DependantNode>(true));
      foreach (var node in allAffectedNodes)
        FillUndoSnapshot(node);

      var depSelNode = selectedNode as DependantNode;
      var isMultiObject = depSelNode is MultiObjectNode;
      Curve trimmedCurve = selectedNode.GetCachedCurve(Constants.TrimmedWholeCacheKey);
      double startT = NoParamT;
      double endT = NoParamT;
      double domainStartT = NoParamT;
      double domainEndT = NoParamT;
      Interval trimmedDomain = Interval.Unset;

      // The limits of the current trimmed curve are mapped back to parameters on the full curve.
      // That is where the default range starts and ends.
      curveToPart.ClosestPoint(trimmedCurve.PointAtStart, out domainStartT);
      curveToPart.ClosestPoint(trimmedCurve.PointAtEnd, out domainEndT);

      //Make sure that the closest point for a closed curve does not stop at the point it found
      //since it will stay as is. But we need to continue and find if there is an actual closest point
      //at the closed trimming point. Or else we could not get at a partialization that starts
      //or ends at the closing point
      if (curveToPart.IsClosed && domainStartT == domainEndT)
      {
        domainEndT = curveToPart.Domain.T1;
      }
      // On a closed curve whose trim limits land on the same parameter, the end is taken from
      // the closing point of the full curve.
      trimmedDomain = new Interval(domainStartT, domainEndT);

      var dynamicDraw = false;
      var trimmedInterval = false;

      // Use a list to store depending on if we are mult-partializing or not
      PartializationData data = new PartializationData();
      data.SelNode = selectedNode;
      data.PartialCurves = new List<Curve>();
      data.CurveToPart = curveToPart;
      data.StartT = startT;
      data.EndT = endT;

      var conduit = new PreviewConduit(doc);
      RegisterConduit(conduit);
      conduit.DottedCurve = data.CurveToPart;
      if (!isMultiObject)
      {
        // A multi-object node stays visible. Only single nodes are hidden while the trimmed and
        // full curves are previewed.
        doc.Objects.Hide(data.SelNode.RhinoId, true);
        conduit.CurveThickness = 1;
        conduit.CurveToDraw = trimmedCurve;
      }

      List<Interval> intervalList = new List<Interval>();
      // Each pass asks for a start point and then an end point. Cancel ends the loop and aborts
      // the command. Enter with no ranges yet falls back to the default range.
      while(!trimmedInterval && !dynamicDraw)
      {
        using (var getPoint = new GetPoint())
        {
          getPoint.Constrain(data.CurveToPart, false);
          getPoint.SetCommandPrompt(I18n.Tr("Pick new start point"));
          getPoint.AcceptNothing(true);
          getPoint.DynamicDraw += (s, e) => 
          { 
            DynamicDrawFirstPoint(data, e);
          };

          var res = getPoint.Get();
          if (res == GetResult.Point)
          {
            double t;
            data.CurveToPart.ClosestPoint(getPoint.Point(), out t);
            data.StartT = t;
          }
          else if (res == GetResult.Cancel)
          {
            dynamicDraw = true;
            continue;
          }
          else if (res == GetResult.Nothing) //No more intervals, add default (one at the end of the last, or whole curve)
          {
            // Enter at the start prompt finishes only after at least one range exists. With none,
            // the loop goes on to the end prompt.
            if (intervalList.Count > 0)
              trimmedInterval = true;
          }
        }

        if (dynamicDraw || trimmedInterval)
          continue;

        using (var getPoint = new GetPoint())
        {
          getPoint.Constrain(data.CurveToPart, false);
          getPoint.SetCommandPrompt(I18n.Tr("Pick new end point"));
          getPoint.AcceptNothing(true);
          getPoint.DynamicDraw += (sndr, evt) =>
          {
            DyanamicDrawEndPoint(data, trimmedDomain.T0, evt);
          };

          var res = getPoint.Get();
          if (res == GetResult.Point)
          {
            double t;
            data.CurveToPart.ClosestPoint(getPoint.Point(), out t);
            // An end within 0.01 of the start in parameter space is ignored, and the user is asked
            // again from the start prompt.
            if (RhinoMath.EpsilonEquals(data.StartT, t, 0.01))
              continue;

            data.EndT = t;
            var interval = Interval.Unset;
            // The start was never picked, so it is taken from the trimmed domain.
            if (data.StartT == NoParamT)
            {
              //We did not move the start point, so the start param follow the
              //trimmed domain and will allow us to go to the end.
              interval = GetDefaultInterval(data, trimmedDomain);
            }
            else
            {
              interval = GetInterval(data, intervalList);
            }

            // If we are partializing a non-multi-object this will not do anything
            // however if we are working with a muli-object we need to find out
            // if our partialization has been fulfilled, or if we need to add
            // point to get the whole curve, or even more points to partialize again
            intervalList.Add(interval);

            //Reversing the intervals when the closest point goes for a part. This is an issue
            //that only comes with node that are page partializable. Only multi object node can be page partialized
            //and thus we need to take this case into account for those
            if (isMultiObject && data.StartT > data.EndT)
            {
              data.PartialCurves.Add(GeometryUtility.GetPartializedCurve(data.CurveToPart, data.EndT, data.StartT));
            }
            else
            {
              data.PartialCurves.Add(GeometryUtility.GetPartializedCurve(data.CurveToPart, data.StartT, data.EndT));
            }

          }
          else if (res == GetResult.Cancel)
          {
            dynamicDraw = true;
            continue;
          }
          else if (res == GetResult.Nothing) //No more intervals, add default (one at the end of the last, or whole curve)
          {
            if (intervalList.Count == 0)
            {
              var interval = GetDefaultInterval(data, trimmedDomain);
              intervalList.Add(interval);
              trimmedInterval = true;
            }
          }
        }
      }

      //Sort the intervals once here rather than
      //each time an interval is added.
      intervalList.Sort();

      //Fixup Intervals before trimming kicks in
      var nodeMemo = new PartializeUtils.NodeMemo(data.SelNode, intervalList, null, null);
      FixUpIntervalsBeforeTrim(nodeMemo, data.CurveToPart.Domain, curveToPart.IsClosed);

      // Cleanup graphics
      conduit.Dispose();
      // The object is shown again before any early return, so a cancelled command does not leave
      // it hidden.
      doc.Objects.Show(data.SelNode.RhinoId, true);
      if (dynamicDraw)
        return Result.Cancel;

      // Setting the split value will trigger the regeneration of the curve
      if (depSelNode != null)
      {
        // Dependant Nodes can have several intervals and thus need
        // to duplicate themselves for each interval
        return PartializeDependantNode(nodeMemo, allAffectedNodes);
      }
      else
      {
        return PartializeBaseNode(doc, nodeMemo, allAffectedNodes);
      }
    }

    protected virtual void FixUpIntervalsBeforeTrim(PartializeUtils.NodeMemo nodeMemo, Interval interval, bool isClosed)
    {
    }

    virtual protected void DynamicDrawFirstPoint(PartializationData data, GetPointDrawEventArgs evt)
    {
      var partialColor = data.SelNode.GetNodeColor();

      foreach (var curve in data.PartialCurves)
      {
        evt.Display.DrawCurve(curve, partialColor, Thickness);
      }
    }

    virtual protected void DyanamicDrawEndPoint(PartializationData data, double domainStart, GetPointDrawEventArgs evt)
    {
      var partialColor = data.SelNode.GetNodeColor();
      DrawPartialCurves(data, domainStart, partialColor, evt);
    }

    virtual protected void DrawPartialCurves(PartializationData data, double domainStartT, Color partialColor, GetPointDrawEventArgs evt)
    {
      var selNode = data.SelNode;
      var partialCurves = data.PartialCurves;
      var curveToPart = data.CurveToPart;
      var startT = data.StartT;
      
      //for dynamic draws, startT may still be unset
      //we need to set it to the domainStartT in that case
      if (startT == NoParamT)
        startT = domainStartT;

      var isMultiObject = selNode is MultiObjectNode;

      // Draw the already stablished curves if we're multi-acting
      foreach (var curve in partialCurves)
      {
        evt.Display.DrawCurve(curve, partialColor, Thickness);
      }

      var t = 0.0;
      curveToPart.ClosestPoint(evt.CurrentPoint, out t);
      // The live segment is drawn only when the cursor is away from the start parameter.
      if (t != startT)
      {
        var curveToDraw = GeometryUtility.GetPartializedCurve(curveToPart, startT, t);
        if (isMultiObject && startT > t)
        {
          curveToDraw = GeometryUtility.GetPartializedCurve(curveToPart, t, startT);
        }
        evt.Display.DrawCurve(curveToDraw, partialColor, Thickness);
        evt.Display.DrawDirectionArrow(curveToPart.PointAt(t), curveToPart.TangentAt(t), NodeSettings.PreviewColor);
      }
    }

    /// <summary>
    /// Orders the interval so T0 is at most T1. On a closed curve, dragging backwards gives (domain
    /// start, end) instead of the swapped pair. For example, start 3 and end 1 on domain [0,4] give
    /// [0,1].
    /// </summary>
    virtual protected Interval GetInterval(PartializationData data, List<Interval> intervalList)
    {
      Interval interval;
      interval = new Interval();

      var startT = data.StartT;
      var endT = data.EndT;
      var selCurve = data.CurveToPart;

      //We need to make sure that the returned interval
      //will have always the smaller param first in case we
      //are dragging backwards
      if (startT > endT)
      {
        interval.T0 = endT;
        interval.T1 = startT;
        //We need the interval to be non-manipulable (meaning
        //t0 cannot be higher than t1), but if we are dragging back
        //we use the start param of the curve
        if (selCurve.IsClosed)
        {
          interval.T0 = selCurve.Domain.T0;
          interval.T1 = endT;
        }
      }
      else
      {
        interval.T0 = startT;
        interval.T1 = endT;
      }

      return interval;
    }

    /// <summary>
    /// Fills whichever parameter is still unset from the trimmed domain, then orders the pair. This
    /// changes data.StartT and data.EndT.
    /// </summary>
    virtual protected Interval GetDefaultInterval(PartializationData data, Interval trimmedDomain)
    {
      //Setting up the interval if one of the t params is not set
      if (data.StartT == NoParamT)
        data.StartT = trimmedDomain.T0;

      if (data.EndT == NoParamT)
        data.EndT = trimmedDomain.T1;


      Interval defaultInterval;
      defaultInterval = new Interval();
      if (data.StartT > data.EndT)
      {
        defaultInterval.T0 = data.EndT;
        defaultInterval.T1 = data.StartT;
      }
      else
      {
        defaultInterval.T0 = data.StartT;
        defaultInterval.T1 = data.EndT;
      }

      return defaultInterval;
    }

    /// <summary>
    /// The first interval is applied to the selected node itself, and each later one to a new
    /// duplicate. Only a failure on the first interval restores the undo snapshot and fails the
    /// command. A later failure is reported, and that duplicate is not registered.
    /// </summary>
    private Result PartializeDependantNode(PartializeUtils.NodeMemo nodeMemo, HashSet<DependantNode> dependantSet)
    {
      var selNode = nodeMemo.Node as DependantNode;
      for (int i = 0; i < nodeMemo.Intervals.Count; i++)
      {
        DependantNode splittedNode = null;
        if (i > 0)
        {
          splittedNode = selNode.DuplicateNode();
        }
        else
        {
          splittedNode = selNode;
        }

        if (!splittedNode.SetPartialization(nodeMemo.Intervals[i].T0, nodeMemo.Intervals[i].T1) || !splittedNode.EvaluateNode(Constants.TrimmedWholeCacheKey))
        {
          RhinoApp.WriteLine(I18n.Tr("Some partialization failed"));
          if (i == 0)
          {
            UndoSnapshot[0].Restore();
            nodeMemo.Node.EvaluateNode(Constants.TrimmedWholeCacheKey);
            return Result.Failure;
          }
        }
        else
        {
          if (i > 0)
          {
            NodeRegistry.RegisterNode(splittedNode, true);
          }
          else
          {
            // Redo is recorded once, from the original node and its dependants.
            FillRedoSnapshot(splittedNode);
            foreach (var node in dependantSet)
              FillRedoSnapshot(node);
          }
        }
      }
      return Result.Success;
    }

    /// <summary>
    /// A partial view is made only when partial views are enabled, some part is active and no
    /// active part contains the node. In all other cases the node is trimmed.
    /// </summary>
    private Result PartializeBaseNode(RhinoDoc doc, PartializeUtils.NodeMemo nodeMemo, HashSet<DependantNode> dependantSet)
    {
      var partManager = PartManager.AcquireFromDoc(doc);
      var parts = partManager.GetActiveParts();
      //We cannot partial view a part that does not have any parts
      //since the part will be emptied out and it cause a crash
      //Instead we trim it, this will make the node partialized
      //and thus unavailable to join in a part
      if (NodeSettings.UsePartialViews == false || parts.Count == 0)
      {
        return TrimNode(doc, nodeMemo, dependantSet);
      }

      //No partial view on a node in the part
      //Instead just trim node as the other parts will use
      //Partial views instead
      foreach (var part in parts)
      {
        if (part.ContainsNode(nodeMemo.Node.RhinoId))
        {
          return TrimNode(doc, nodeMemo, dependantSet);
        }
      }

      //Add Intervals after
      var len = nodeMemo.Intervals.Count - 1;
      var partialView = PartialViewNode.Create(doc, nodeMemo.Node, nodeMemo.Intervals[len].T0, nodeMemo.Intervals[len].T1);
      
      //Make sure that partial geometry can be correctly evaluated before registering it
      //To allow a correct undo/redo. A partial that is not registered will be ignored by the undo
      if (partialView.EvaluateNode(Constants.TrimmedWholeCacheKey))
      {
        NodeRegistry.RegisterNode(partialView, true);
        doc.Objects.Hide(nodeMemo.Node.RhinoId, false);
        foreach (var part in parts)
        {
          part.RegisterPartialView(partialView);
        }
        //We clear becuase we don't have to revert - we did a full redo
        //instead because of partial view
        UndoSnapshot.Clear();
      }
      else
      {
        // A view that cannot be evaluated is detached rather than registered, so undo ignores it.
        partialView.LostObjectConnection(doc);
      }

      return Result.Success;
    }

    /// <summary>
    /// Each interval except the last is applied to a duplicate of the document object. The last one
    /// is applied to the original node. The first failure returns and leaves the earlier splits
    /// already applied.
    /// </summary>
    private Result TrimNode(RhinoDoc doc, PartializeUtils.NodeMemo nodeMemo, HashSet<DependantNode> dependants)
    {
      //Add Intervals after
      for (int i = 0; i < nodeMemo.Intervals.Count; i++)
      {
        BaseCurveNode splittedNode = null;
        if (i != (nodeMemo.Intervals.Count - 1))
        {
          var dupId = doc.Objects.Duplicate(nodeMemo.Node.RhinoId);
          var obj = Utility.FindObject(doc, dupId);
          splittedNode = NodeRegistry.AcquireNode(doc, obj, false) as BaseCurveNode;
        }
        else
        {
          splittedNode = nodeMemo.Node as BaseCurveNode;
        }

        if (!splittedNode.SetPartialization(nodeMemo.Intervals[i].T0, nodeMemo.Intervals[i].T1))
        {
          return Result.Failure;
        }

        if (i == nodeMemo.Intervals.Count - 1) // This is the last node in our memo - fill redo
        {
          FillRedoSnapshot(splittedNode);
          foreach (var node in dependants)
            FillRedoSnapshot(node);
        }
      }
      return Result.Success;
    }
  }
}
