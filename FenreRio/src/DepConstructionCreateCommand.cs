/*
 * Creates pairs of connected construction lines: one on a first curve and a matching one on a
 * second curve. In interactive mode the user clicks points on the first curve. ComputeGeometryData
 * turns each point into construction data for both curves, which is previewed live through
 * DynamicDraw and kept on screen by a conduit; Undo removes the last point. In scripted mode a
 * single set of values comes from RunAsMacro. For each pair a ConstructionLineNode is created on
 * the first curve's node, and a DepConstructionNode on the second curve's node is linked to it by
 * id. If any evaluation fails, every node created so far is deleted. Both curves are held in
 * instance fields that the conduit reads through the static instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo;
using FenreRio.UX;
using Eto.Forms;

namespace FenreRio
{
  public class DepConstructionCreateCommand : ExceptionSafeCommand
  {
    /// <summary>
    /// Read by the nested conduit to reach the command's curves, so the preview uses the most
    /// recently constructed instance.
    /// </summary>
    static DepConstructionCreateCommand m_instance;
    /// <summary>
    /// Length and angle of interactively picked lines; they stay 2 and 90 in this file.
    /// </summary>
    private double m_length = 2;
    private double m_angle = 90;
    private Curve m_leadingCurve;
    private Curve m_siblingCurve;


    /// <summary>
    /// Command constructor
    /// </summary>
    public DepConstructionCreateCommand()
    {
      m_instance = this;
    }

    /// <summary>
    /// Get command instance.
    /// </summary>
    public static DepConstructionCreateCommand Instance => m_instance;

    /// <summary>
    /// Command name
    /// </summary>
    public override string EnglishName => "J_DepConstructionCreate";

    /// <returns>
    /// Success: if successful evaluation of pattern node.<br/>
    /// Cancel: if user cancel command.<br/>
    /// Failure: if input not allowed, or error on node evaluation.
    /// </returns>
    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      RhinoObject leadingObject = null;
      using (var go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(I18n.Tr("Please select the first line"));
        go.AcceptNothing(true);
        // AcceptNothing lets Enter end the prompt, but that result still cancels like any other
        // non-object result.
        if (go.Get() != GetResult.Object)
          return Result.Cancel;

        leadingObject = go.Obj;
      }
      var leadingNode = NodeRegistry.AcquireNode(doc, leadingObject);
      m_leadingCurve =  leadingNode.GetCachedCurve();
      RhinoObject siblingObject = null;
      using (var go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(I18n.Tr("Please select the second line"));
        go.DisablePreSelect();
        go.AcceptNothing(true);
        GetResult result = go.Get();
        if (result != GetResult.Object)
          return Result.Cancel;
        // Repeats the prompt while the first line is picked again; a retry that yields anything
        // but an object returns Cancel.
        while (go.Obj.Id == leadingObject.Id)
        {
          if (result != GetResult.Object)
            return Result.Cancel;
          go.SetCommandPrompt(I18n.Tr("Second line must be different from the first"));
          result = go.Get();
        }

        siblingObject = go.Obj;
      }
      var siblingNode = NodeRegistry.AcquireNode(doc, siblingObject);
      m_siblingCurve = siblingNode.GetCachedCurve();

      // Deselects the second line; the first line is selected just before point picking, so it is
      // the one shown highlighted.
      doc.Objects.Select(siblingObject.Id, false);

      var data = new List<ConnectedLinesData>();
      if (mode == RunMode.Interactive)
      {
        // Holds the picked pairs; Undo pops the most recent one.
        var stack = new Stack<ConnectedLinesData>();
        using (var data_for_preview = new ConnectedLinesConduit(doc))
        {
          using (GetPoint gp = new GetPoint())
          {
            gp.SetCommandPrompt(I18n.Tr("Please select a point on the first line"));
            gp.AcceptNothing(true);
            gp.AcceptUndo(true);
            doc.Objects.Select(leadingNode.RhinoId);
            
            // Points are constrained to the first curve and cannot be picked off it.
            gp.Constrain(m_leadingCurve, false);
            // Runs on every cursor move and draws the pair for the current point without storing
            // it.
            gp.DynamicDraw += delegate (Object sender, GetPointDrawEventArgs e) {
              var pt = e.CurrentPoint;

              ConnectedLinesData line_data = ComputeGeometryData(pt, out var distDep, out var distFromStart);
              
              Curve curve1 = ConstructionUtils.CreatePercentageGeometryFromData(m_leadingCurve, line_data.ConstrData);
              Curve curve2 = ConstructionUtils.CreatePercentageGeometryFromData(m_siblingCurve, line_data.DepConstrData);
              
              //Geometry PT
              e.Display.DrawPoint(line_data.PtOnLeading);
              e.Display.DrawCurve(curve1, NodeSettings.PreviewColor);
              //Dep Geometry PT
              e.Display.DrawPoint(line_data.PtOnSibling);
              e.Display.DrawCurve(curve2, NodeSettings.PreviewColor);
            };
            
            var res = gp.Get();
            
            // A point adds a pair and Undo removes the last one; any other result ends picking.
            while (res == GetResult.Point || res == GetResult.Undo)
            {
              if (res == GetResult.Undo)
              {
                if (stack.Count > 0)
                {
                  stack.Pop();
                  // After a pop the preview list is rebuilt from the stack; its order does not
                  // matter for drawing.
                  data_for_preview.DataForPreview = new List<ConnectedLinesData>(stack);
                  doc.Views.Redraw();
                }
                res = gp.Get();
                continue;
              }
              Point3d pt = gp.Point();

              ConnectedLinesData line_data = ComputeGeometryData(pt, out _, out _);
              
              stack.Push(line_data);
              data_for_preview.DataForPreview.Add(line_data);
              
              doc.Views.Redraw();

              res = gp.Get();
            }
            // Enter falls through and creates whatever was picked; only Cancel discards the picks.
            if (res == GetResult.Cancel)
            {
              doc.Objects.UnselectAll();
              return Result.Cancel;
            }
          }
        }
        // Enumerating a Stack yields the newest entry first, so nodes are created in reverse pick
        // order: picks A, B, C give C, B, A.
        data = new List<ConnectedLinesData>(stack);
        doc.Objects.UnselectAll();
      }
      else
      {
        var geometryData = new ConstructionUtils.GeometryData(0, 0, 90, false);
        if (!RunAsMacro(ref geometryData))
          return Result.Cancel;
        // The same data serves both curves. In scripted mode the second line therefore uses the
        // raw distance from start, not one mapped by GetDistanceFromStart, and both points stay at
        // the origin default.
        data.Add(new ConnectedLinesData(geometryData, geometryData));
      }
      var firstEvaluationCreation = new List<IConstructionLike>();
      foreach (var singleData in data)
      {
        var constructNode = singleData.ConstrData;
        var depConstrNode = singleData.DepConstrData;
        
        var depNode = ConstructionLineNode.Create(leadingNode, ConstructionLineNode.Sort.Distance,
          constructNode);
        // evaluate the node
        if (!depNode.EvaluateNode())
          return DeletePreviusEvaluation(doc, firstEvaluationCreation);
        NodeRegistry.RegisterNode(depNode);
        firstEvaluationCreation.Add(depNode);

        var construction = DepConstructionNode.Create(siblingNode, depConstrNode);
        // Links the dependent node to the construction line it was created with.
        construction.MainConstructionNodeId = depNode.RhinoId;
        // evaluate the node
        if (!construction.EvaluateNode())
          return DeletePreviusEvaluation(doc, firstEvaluationCreation);
        
        NodeRegistry.RegisterNode(construction);
        firstEvaluationCreation.Add(construction);
      }

      // The list is empty when Enter was pressed before any point was picked.
      if (firstEvaluationCreation.Count < 1)
        return Result.Cancel;
      
      // Scripted runs skip the dialog and keep the nodes as first evaluated.
      if (mode == RunMode.Scripted)
      {
        return Result.Success;
      }

      using (var macro = new DepConstructionDialog(doc, firstEvaluationCreation))
      {
        // On confirm each node is evaluated again; on cancel all are deleted and Cancel is
        // returned in place of the Failure from DeletePreviusEvaluation.
        bool wasSuccess = EtoUtils.ShowSemiModalEto(macro, doc, null);
        if (!wasSuccess)
        {
          DeletePreviusEvaluation(doc, firstEvaluationCreation);
          return Result.Cancel;
        }
        foreach (var singleNode in firstEvaluationCreation)
        {
          var constructNode = singleNode as ConstructionLineNode;
          var depConstrNode = singleNode as DepConstructionNode;
          if(constructNode!=null && !constructNode.EvaluateNode())
            return DeletePreviusEvaluation(doc, firstEvaluationCreation);
          if(depConstrNode!=null && !depConstrNode.EvaluateNode())
            return DeletePreviusEvaluation(doc, firstEvaluationCreation);
        }
      }
      return Result.Success;
    }

    /// <summary>
    /// Runscript method
    /// Command-line input and prompts when there is no Dialog available.
    /// </summary>
    public static bool RunAsMacro(ref ConstructionUtils.GeometryData geoData)
    {
      // Builds new data from fixed defaults of distance 0, length 2, angle 90 and BothSides off,
      // replacing whatever geoData held; only Cancel returns false.
      using (var options = new GetOption())
      {
        var dist = new OptionDouble(0.0);
        var leng = new OptionDouble(2.0);
        var angle = new OptionDouble(90.0);
        var bothSides = new OptionToggle(false, "Off", "On");
        options.SetCommandPrompt("Set the option for the Connected Lines");
        options.AddOptionDouble("Length", ref leng);
        options.AddOptionDouble("Angle", ref angle);
        options.AddOptionDouble("DistanceFromStart", ref dist);
        options.AddOptionToggle("BothSides", ref bothSides);
        options.AcceptNothing(true);
        while (GetResult.Option == options.Get()) ;
        if (options.Result() == GetResult.Cancel)
          return false;

        geoData = new ConstructionUtils.GeometryData(dist.CurrentValue, leng.CurrentValue, angle.CurrentValue, bothSides.CurrentValue);
      }
      return true;
    }
    
    /// <summary>
    /// Deletes the document object and node of every ConstructionLineNode first, then of every
    /// DepConstructionNode. It then clears the selection and returns Failure in every case; the
    /// result of each DeleteNodeAndReturnFailure call is not used.
    /// </summary>
    private Result DeletePreviusEvaluation(RhinoDoc doc, List<IConstructionLike>  evalList)
    {
      foreach (var line in evalList)
      {
        var lineObject = line as ConstructionLineNode;
        if (lineObject != null)
        {
          doc.Objects.Delete(lineObject.RhinoId, true);
          Utility.DeleteNodeAndReturnFailure(lineObject, doc);
        }
      }
      foreach (var line in evalList)
      {
        var lineObject = line as DepConstructionNode;
        if (lineObject != null)
        {
          doc.Objects.Delete(lineObject.RhinoId, true);
          Utility.DeleteNodeAndReturnFailure(lineObject, doc);
        }
      }
      doc.Objects.UnselectAll();
      return Rhino.Commands.Result.Failure;
    }
    
    private ConnectedLinesData ComputeGeometryData(Point3d pt, out double distDep, out double distanceFromStart)
    {
      distanceFromStart = 0.0;
      // The distance from start is the arc length from the domain start to the closest point; if
      // ClosestPoint fails it stays 0.
      if (m_leadingCurve.ClosestPoint(pt, out var t1))
      {
        distanceFromStart = m_leadingCurve.GetLength(new Interval(m_leadingCurve.Domain.Min, t1));
      }

      var geoData = new ConstructionUtils.GeometryData(distanceFromStart, m_length, m_angle);
      // The cache holds the same distance as a percentage of the curve, as computed by
      // GetDistancePercentage.
      geoData.NormalizedCache = ConstructionUtils.GetDistancePercentage(m_leadingCurve, distanceFromStart);

      // info for the DEP basecurve
      distDep = DepConstructionNode.GetDistanceFromStart(m_siblingCurve, distanceFromStart);

      var geoDepData = new ConstructionUtils.GeometryData(distDep, m_length, m_angle);
      geoDepData.NormalizedCache = ConstructionUtils.GetDistancePercentage(m_siblingCurve, distDep);

      // Neither caller in this file uses the out values; the returned data carries everything
      // drawn and stored.
      return new ConnectedLinesData(geoData, geoDepData, pt, m_siblingCurve.PointAtLength(distDep));
    }
    
    /// <summary>
    /// Keeps already picked pairs on screen. It is enabled on creation and disabled by Dispose, so
    /// it draws only inside its using block.
    /// </summary>
    private class ConnectedLinesConduit : ZalmedexDisplayConduit, IDisposable
    {
      internal List<ConnectedLinesData> DataForPreview = new List<ConnectedLinesData>();
      public ConnectedLinesConduit(RhinoDoc doc) : base(doc)
      {
        Enabled = true;
      }

      protected override void PostDrawObjects(DrawEventArgs e)
      {
        if (!IsValidDoc(e))
          return;
        var color = NodeSettings.PreviewColor;
        // Rebuilds the geometry of every stored pair on each redraw.
        foreach (var data in DataForPreview)
        {
          var parentLine = ConstructionUtils.CreatePercentageGeometryFromData(m_instance.m_leadingCurve, data.ConstrData);
          e.Display.DrawCurve(parentLine, color);
          var childLine = ConstructionUtils.CreatePercentageGeometryFromData(m_instance.m_siblingCurve, data.DepConstrData);
          e.Display.DrawCurve(childLine, color);
          e.Display.DrawPoint(data.PtOnLeading, color);
          e.Display.DrawPoint(data.PtOnSibling, color);
        }
        
      }

      public void Dispose()
      {
        Enabled = false;
      }
    }
    
    /// <summary>
    /// One picked pair: the construction data for each curve and the picked point on each. The
    /// points default to the origin when not given, as in the scripted path.
    /// </summary>
    public class ConnectedLinesData
    {
      public Point3d PtOnLeading;
      public Point3d PtOnSibling;
      public ConstructionUtils.GeometryData ConstrData;
      public ConstructionUtils.GeometryData DepConstrData;

      public ConnectedLinesData(ConstructionUtils.GeometryData data1=null, ConstructionUtils.GeometryData data2=null, Point3d pt1 = new Point3d(), Point3d pt2 = new Point3d())
      {
        PtOnLeading= pt1;
        PtOnSibling= pt2;
        ConstrData = data1;
        DepConstrData = data2;
      }
    }
  }
}
