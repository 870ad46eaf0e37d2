/*
 * Removes curve segments with a circular brush. Target nodes are the selected objects if there are
 * any, otherwise every valid curve in the document. Interactively, BrushUtils.DynamicDrawing
 * gathers brush circles and a memo of touched parameter intervals per node while the user drags;
 * scripted runs use RunAsMacro instead. Each memo's intervals are then merged and turned into the
 * spans to keep. Nothing kept deletes the curve; a span covering the whole domain leaves it alone.
 * Otherwise the curve is trimmed, or a PartialViewNode on its last kept span is added when partial
 * views apply and the node is outside every active part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Command = Rhino.Commands.Command;

namespace FenreRio
{
  public class BrushToPartializeCmd : NodeEditCommand
  {
    /// <summary>
    /// Set at the start of Exec and read later by DeleteCurve, so DeleteCurve works only after Exec
    /// has begun.
    /// </summary>
    RhinoDoc m_doc;
    private static BrushToPartializeCmd _instance;
    public BrushToPartializeCmd()
    {
      _instance = this;
    }

    public static BrushToPartializeCmd Instance => _instance;

    public override string EnglishName => "J_BrushToPartialize";

    protected override string CommandContextHelpUrl
    {
      get { return Path.Combine(Utility.DocPath, "Pattern", "partialization.html#brush_partialize"); }
    }

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      m_doc = doc;

      var brushObj = new BrushUtils(m_doc);
      brushObj.UpdateCircleRay();

      var nodes = new List<PatternNode>();
      foreach (var rhinoNode in doc.Objects)
      {
        if (rhinoNode.ObjectType != ObjectType.Curve || !rhinoNode.IsValid)
        {
          continue;
        }

        // AcquireNode may give null entries here; they are skipped when ids are collected.
        nodes.Add(NodeRegistry.AcquireNode(doc, rhinoNode, false));
      }

      var brushList = new List<Circle>();
      var touchedNodes = new List<PartializeUtils.NodeMemo>();

      List<PatternNode> selectedCrv = new List<PatternNode>();
      foreach (var rhinoObject in m_doc.Objects.GetSelectedObjects(false, false))
      {
        if (rhinoObject == null)
        {
          continue;
        }
        var node = NodeRegistry.AcquireNode(m_doc, rhinoObject, false);
        if (!selectedCrv.Contains(node))
        {
          selectedCrv.Add(node);
        }
      }

      // Any selection replaces the document-wide list entirely rather than narrowing it.
      if (selectedCrv.Count > 0)
      {
        nodes = selectedCrv;
      }

      // Duplicate-free ids of the target nodes; during the drag, every node outside this list is
      // locked.
      List<Guid> ids = new List<Guid>();
      foreach (var node in nodes)
      {
        if (node == null)
        {
          continue;
        }
        if (!ids.Contains(node.RhinoId))
        {
          ids.Add(node.RhinoId);
        }
      }

      if (mode == RunMode.Scripted)
      {
        var result = brushObj.RunAsMacro(nodes, brushList, touchedNodes);
        if (!result) return Result.Cancel;
      }
      else
      {
        using (NodeLocker.AllExceptList(m_doc, ids))
        {
          var previewer = new PreviewConduit(doc);
          RegisterConduit(previewer);
          using (CustomGetDragPoint go = new CustomGetDragPoint())
          {
            ShowSeams(nodes, previewer);
            go.SetCommandPrompt(I18n.Tr("Click and drag to select segments to remove"));

            // point 2d or point 3d input
            go.DynamicDraw += (sender, e) =>
            {
              brushObj.DynamicDrawing(nodes, go, e, brushList, touchedNodes);
            };
            go.AcceptNothing(true);

            GetResult gt = go.Get(true);
            // Each point result continues brushing; Enter or any other non-point result ends the
            // loop.
            while (gt == GetResult.Point)
            {
              gt = go.Get(true);
            }

            // Cancel returns before any memo is processed, so no curve is changed.
            if (gt == GetResult.Cancel)
            {
              return Result.Cancel;
            }
          }
          previewer.Dispose();
        }
      }


      foreach (var nodeMemo in touchedNodes)
      {

        var activeParts = PartManager.AcquireFromDoc(doc).GetActiveParts();
        PartializeUtils.RemoveDuplicates(nodeMemo);
        // Memos whose intervals fail CheckIntervals are skipped without change.
        if (PartializeUtils.CheckIntervals(nodeMemo))
        {
          var crv = nodeMemo.GetPartializedCurve();

          if (crv != null)
          {
            var edges = crv.Domain.Max;
            var init = crv.Domain.Min;

            BrushUtils.RemoveUnmatchedParams(nodeMemo); 
            PartializeUtils.MergeIntervals(ref nodeMemo.Intervals);
            // From here Intervals hold the spans to keep: an empty list deletes the curve, and a
            // first span equal to the whole domain means nothing was removed.
            nodeMemo.Intervals = PartializeUtils.GetComplementaryIntervals(nodeMemo.Intervals, (crv.Domain), crv.IsClosed);
          
            if (nodeMemo.Intervals.Count < 1)
            {
              DeleteCurve(nodeMemo.Node);
              continue;
            }

            if (nodeMemo.Intervals[0].T0 == init && nodeMemo.Intervals[0].T1 == edges)
            {
              continue;
            }

            // The curve is trimmed in place when partial views are off, when no part is active, or
            // when the node belongs to an active part. A failed trim ends the whole command with
            // failure, leaving later memos unprocessed.
            if (!NodeSettings.UsePartialViews || activeParts.Count == 0 || IsInActivePart(activeParts, nodeMemo.Node))
            {
              if (TrimNode(doc, nodeMemo))
              {
                continue;
              }
              return Result.Failure;
              
            }

            int lastIdx = nodeMemo.Intervals.Count - 1;
            // Only the last kept span becomes the partial view; if the view evaluates, the
            // original curve is hidden and the view is registered with every active part.
            var node = PartialViewNode.Create(doc, nodeMemo.Node, nodeMemo.Intervals[lastIdx].T0, nodeMemo.Intervals[lastIdx].T1);
            if (node.EvaluateNode(""))
            {
              doc.Objects.Hide(nodeMemo.Node.RhinoId, false);
              NodeRegistry.RegisterNode(node);
              foreach (var part in activeParts)
              {
                part.RegisterPartialView(node);
              }
              UndoSnapshot.Clear();
              continue;
            }

            // If the partial view fails to evaluate, the original curve stays visible and nothing
            // is registered.
            node.LostObjectConnection(doc);
          }
        }
      }

      return Result.Success;
    }

    /// <summary>
    /// Gives each kept interval its own node. The last interval reuses the original node, and each
    /// earlier interval gets a copy. A base curve is copied as a document duplicate picked up
    /// through AcquireNode; any other node is copied with DuplicateNode and registered only after
    /// it evaluates. For example, three intervals yield two copies plus the trimmed original. The
    /// return value reflects only the last SetPartialization call.
    /// </summary>
    private bool TrimNode(RhinoDoc doc, PartializeUtils.NodeMemo nodeMemo)
    {
      bool rc = true;
      PatternNode original = nodeMemo.Node;

      var baseNode = original as BaseCurveNode;
      var dependantNode = original as DependantNode;

      for (int i = 0; i < nodeMemo.Intervals.Count; i++)
      {
        PatternNode targetNode = null;
        bool newNode = false;

        if (i != nodeMemo.Intervals.Count - 1)
        {
          if (baseNode != null)
          {
            var id = doc.Objects.Duplicate(original.RhinoId);
            var obj = Utility.FindObject(doc, id);
            targetNode = NodeRegistry.AcquireNode(doc, obj, false);
          }
          else
          {
            targetNode = dependantNode.DuplicateNode();
            newNode = true;
          }
        } else
        {
          targetNode = original;
        }

        FillUndoSnapshot(targetNode);
        rc = targetNode.SetPartialization(nodeMemo.Intervals[i].T0, nodeMemo.Intervals[i].T1);
        FillRedoSnapshot(targetNode);
        if (targetNode.EvaluateNode("") && newNode)
        {
          NodeRegistry.RegisterNode(targetNode);
        }
      }

      doc.Views.Redraw();

      return rc;
    }

    /// <summary>
    /// Multi-object nodes have each member object deleted quietly; any other node deletes just its
    /// RhinoId object, not quietly.
    /// </summary>
    private void DeleteCurve(PatternNode node)
    {
      if (node is MultiObjectNode multiNode)
      {
        foreach (var id in multiNode.ObjectIdList)
        {
          m_doc.Objects.Delete(id, true);
        }
        return;
      }
      var rhinoId = node.RhinoId;
      m_doc.Objects.Delete(rhinoId, false);
    }

    private bool IsInActivePart(List<PatternPart> activeParts, PatternNode node)
    {
      foreach (var part in activeParts)
      {
        if (part.ContainsNode(node.RhinoId))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Marks the end point of each closed partialized curve, which is where its domain wraps, so
    /// the user can see the seam while brushing.
    /// </summary>
    private void ShowSeams(List<PatternNode> nodes, PreviewConduit previewer)
    {
      foreach (var node in nodes)
      {
        var crv = PartializeUtils.GetPartializedCurve(node);
        if (crv != null && crv.IsClosed)
        {
          previewer.PointsToDraw.Add(crv.PointAtEnd);
        }
      }
    }
  }
}
