/*
 * Joins selected base curves that touch end to end into new curves and can replace the originals
 * with them in the node graph. SafeRun collects the curves and their nodes. GetMultipleJoins
 * chains the curves with IsNextCurve, adds the joined curves to the document, and returns a map
 * from each original node to its replacement. That map drives dependant rewiring, part membership
 * and deletion of the originals. Snapshots taken before and after are kept in a CommandData that
 * UndoRedo and ResetNodes restore.
 */
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace FenreRio
{
  [Guid("384d8c3d-c6af-4c01-9cd4-90b37376dad8")]
  public class JoinBaseCurveCmd : ExceptionSafeCommand
  {
    private static JoinBaseCurveCmd _instance;

    public JoinBaseCurveCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the JoinBaseCurveCmd command.</summary>
    public static JoinBaseCurveCmd Instance
    {
      get {return _instance;}
    }

    public override string EnglishName => "J_JoinBaseCurves";

    protected override string CommandContextHelpUrl => IxdeTo.Utility.DocPath + "\\Utility\\join.html";

    /// <summary>
    /// Tries to extend the chain whose ends are currentStart and currentEnd with next, comparing
    /// points within the document's absolute tolerance. On the first matching pair of ends, the
    /// touching chain end moves to the far end of next and the method returns true. Example: chain
    /// (0,0)-(1,0) and next (1,0)-(1,1) match the first case, and currentEnd becomes (1,1).
    /// </summary>
    public bool IsNextCurve(RhinoDoc doc, ref Point3d currentStart, ref Point3d currentEnd, Curve next)
    {
      if (currentEnd.EpsilonEquals(next.PointAtStart, doc.ModelAbsoluteTolerance))
      {
        currentEnd = next.PointAtEnd;
        return true;
      }
      else if (currentEnd.EpsilonEquals(next.PointAtEnd, doc.ModelAbsoluteTolerance))
      {
        currentEnd = next.PointAtStart;
        return true;
      }
      else if (currentStart.EpsilonEquals(next.PointAtEnd, doc.ModelAbsoluteTolerance))
      {
        currentStart = next.PointAtStart;
        return true;
      }
      else if (currentStart.EpsilonEquals(next.PointAtStart, doc.ModelAbsoluteTolerance))
      {
        currentStart = next.PointAtEnd;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Builds chains greedily in selection order and maps every original curve's node to the node
    /// that replaces it; a curve that joins nothing maps to itself. availableCurveMap holds the
    /// curves not yet put in any chain. availableCrvs loses curves only after their whole chain has
    /// been processed.
    /// </summary>
    protected Dictionary<PatternNode, PatternNode> GetMultipleJoins(RhinoDoc doc, List<Curve> selCrvs, Dictionary<Curve, PatternNode> mapCurveNode)
    {
      var mapToReplaceCurves = new Dictionary<PatternNode, PatternNode>();

      var availableCrvs = new List<Curve>(selCrvs);
      var availableCurveMap = new Dictionary<Curve, PatternNode>(mapCurveNode);

      var countClosedCrvs = 0; var countOpenCrvs = 0;
      foreach (var c in selCrvs)
      {
        if (availableCrvs.Count == 0)
          break;

        if (mapToReplaceCurves.ContainsKey(mapCurveNode[c]))
          continue;

        var currentStart = c.PointAtStart;
        var currentEnd = c.PointAtEnd;

        int j = 0;
        var sel = new List<Curve>() {c};
        availableCurveMap.Remove(c);

        // After each match the scan restarts at 0, because a curve skipped earlier may fit the
        // chain's new ends. Example: A (0,0)-(1,0) starts the chain, and B (1,0)-(1,1) moves the
        // end to (1,1). C (0,0)-(0,1) then matches at the start, which moves to (0,1).
        while (j != availableCrvs.Count)
        {
          if (availableCurveMap.ContainsKey(availableCrvs[j]) && IsNextCurve(doc, ref currentStart, ref currentEnd, availableCrvs[j]))
          {
            sel.Add(availableCrvs[j]);

            // The curve being taken is the last unchained one, so nothing further can match.
            if (availableCurveMap.Count == 1)
            {
              availableCurveMap.Remove(availableCrvs[j]);
              break;
            }

            availableCurveMap.Remove(availableCrvs[j]);
            j = 0;
          }
          else
            j++;
        }

        if (sel.Count > 1)
        {
          // Joining uses a fixed tolerance of 0.1, not the document tolerance used for chaining.
          var joinedCrvs = GeometryUtility.JoinCurves(sel, 0.1, false);
          if (joinedCrvs.Length == 1)
          {
            var idNewCurve = doc.Objects.Add(joinedCrvs[0]);
            var node = NodeRegistry.AcquireNode(doc, Utility.FindObject(doc, idNewCurve), false);
            if (joinedCrvs[0].IsClosed)
              countClosedCrvs++;
            else
              countOpenCrvs++;

            foreach (var crv in sel)
            {
              mapToReplaceCurves.Add(mapCurveNode[crv], node);
              availableCrvs.Remove(crv);
            }
          }
          else if (joinedCrvs.Length > 1)
          {
            // When a chain joins into several curves, all of them are added and counted, but every
            // original in the chain maps to the first one.
            var joinedNodes = new List<PatternNode>();
            foreach(var joinedCrv in joinedCrvs)
            {
              var id = doc.Objects.Add(joinedCrv);
              var node = NodeRegistry.AcquireNode(doc, Utility.FindObject(doc, id), false);
              joinedNodes.Add(node);
              
              if (joinedCrv.IsClosed)
                countClosedCrvs++;
              else
                countOpenCrvs++;
            }
            foreach (var crv in sel)
            {
              mapToReplaceCurves.Add(mapCurveNode[crv], joinedNodes[0]);
              availableCrvs.Remove(crv);
            }
          }
        }
        else if (!mapToReplaceCurves.ContainsKey(mapCurveNode[c]))
        {
          // A curve that joined nothing is its own replacement, so later steps keep it and do not
          // delete it.
          mapToReplaceCurves.Add(mapCurveNode[c], mapCurveNode[c]);
          availableCrvs.Remove(c);
        }
      }

      RhinoApp.WriteLine(I18n.Tr("Curves have been joined into {0} closed curves and {1} open curves", countClosedCrvs, countOpenCrvs));
      return mapToReplaceCurves;
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var data = new CommandData(false);
      var inputCurves = new List<Curve>();
      var mapCurveNode = new Dictionary<Curve, PatternNode>();

      var optDeleteOriginals = new OptionToggle(true, "No", "Yes");
      using (var go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(I18n.Tr("Select the curves to join"));
        go.AddOptionToggle("DeleteOriginalCurves", ref optDeleteOriginals);

        var resGo = go.GetMultiple(1, 0);
        while (resGo == Rhino.Input.GetResult.Option)
          resGo = go.GetMultiple(1, 0);

        if (resGo != Rhino.Input.GetResult.Object)
          return Result.Cancel;

        if (go.ObjectCount < 2)
        {
          doc.Objects.UnselectAll();
          return Result.Cancel;
        }

        for (int i = 0; i < go.ObjectCount; ++i)
        {
          // Objects whose node is a DependantNode are skipped, which keeps BeforeObjs and
          // inputCurves as parallel lists of base curves.
          if (go.GetNodeAt(i, true) as DependantNode is not null)
            continue;

          data.BeforeObjs.Add(go.ObjectAt(i).Object());
          inputCurves.Add(go.ObjectAt(i).Curve());
        }
      }

      for(int i = 0; i < data.BeforeObjs.Count; i++)
        mapCurveNode.Add(inputCurves[i], NodeRegistry.AcquireNode(doc, data.BeforeObjs[i], false));

      var joinedCurves = GetMultipleJoins(doc, inputCurves, mapCurveNode);

      // Without deletion, the joined curves stay beside the originals and the command ends here,
      // before any snapshot or undo data is built.
      if (!optDeleteOriginals.CurrentValue)
      {
        doc.Views.Redraw();
        return Result.Success;
      }

      var partManager = PartManager.AcquireFromDoc(doc);

      // replacements
      var listOfAncestors = new List<PatternNode>();
      foreach(var kvp in joinedCurves)
      {
        var oldNode = kvp.Key;
        // The replacement node is snapshotted only once, even when several originals map to it.
        // The original's snapshot index goes into BaseCurveIndex so that resets restore base
        // curves first.
        if (data.SnapsBefore.Find(x => x.Node.RhinoId == kvp.Value.RhinoId) == null)
          data.SnapsBefore.Add(Snapshot.Create(kvp.Value));
        data.SnapsBefore.Add(Snapshot.Create(oldNode));
        data.BaseCurveIndex.Add(data.SnapsBefore.Count - 1);

        // Walks the dependants from the end of the list. If any dependant cannot have its ancestor
        // replaced, everything snapshotted so far is restored and re-evaluated, and the command
        // returns Nothing.
        for (int i = oldNode.Dependant.Count - 1; i >= 0; i--)
        {
          var dep = NodeRegistry.Get(doc, oldNode.Dependant[i]) as DependantNode;

          if (data.SnapsBefore.Find(x => x.Node.RhinoId == dep.RhinoId) == null)
            data.SnapsBefore.Add(Snapshot.Create(dep));

          if (oldNode != kvp.Value)
          {
            if (!dep.ReplaceAncestorWithoutEvaluation(oldNode, kvp.Value, DependantNode.ReplacementType.Join))
            {
              RhinoApp.WriteLine(I18n.Tr("Join can't be done"));
              ResetNodes(doc, data, true);
              return Result.Nothing;
            }
          }
          // Collected dependants are evaluated only after every replacement has been made.
          listOfAncestors.Add(dep);
        }

        // The replacement node joins every PatternPart the original belonged to.
        foreach (var partName in oldNode.GetPartNames())
        {
          var part = partManager.Get(partName) as PatternPart;
          if (part is not null)
            part.AddNode(kvp.Value);
        }
      }
      foreach (var ancestor in listOfAncestors)
        ancestor.EvaluateNode("");

      foreach (var beforeData in data.BeforeObjs)
      {
        var node = NodeRegistry.AcquireNode(doc, beforeData, false);

        // Only originals that map to a different node are deleted.
        if (node != joinedCurves[node])
          Utility.DeleteRhinoObject(doc, beforeData);
      }

      // add snapshots after
      foreach (var snapshot in data.SnapsBefore)
        data.SnapsAfter.Add(Snapshot.Create(snapshot.Node));

      // CommandData is a struct of list references, so the copy inside the tuple shares these
      // lists with data.
      RegisterUndo(doc, "JoinBaseCurves undo", Tuple.Create(optDeleteOriginals.CurrentValue, data));
      doc.Views.Redraw();
      return Result.Success;
    }

    /// <summary>
    /// Undo restores the before snapshots without re-evaluating them. Redo restores the after
    /// snapshots in order and relinks each restored DependantNode to its ancestors.
    /// RestoreAndRecreate returns a new snapshot, which replaces the old entry so the next undo or
    /// redo starts from it.
    /// </summary>
    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      var tuple = tag as Tuple<bool, CommandData>;
      var data = tuple.Item2;

      if (!isRedo)
      {
        ResetNodes(doc, data, false);
      }
      else
      {
        for (int i = 0; i < data.SnapsAfter.Count; i++)
        {
          data.SnapsAfter[i] = data.SnapsAfter[i].RestoreAndRecreate(doc);
          if (data.SnapsAfter[i].Node is DependantNode depNode)
            PatternUtility.RestoreAncestorLinks(depNode);
        }
      }
    }

    /// <summary>
    /// Restores every snapshot in SnapsBefore: first the entries at BaseCurveIndex, then all the
    /// others from last to first. isntUndo is true on the failure path in SafeRun, where each
    /// restored node is also re-evaluated; undo passes false.
    /// </summary>
    private void ResetNodes(RhinoDoc doc, CommandData data, bool isntUndo)
    {
      foreach (var baseCurveIndex in data.BaseCurveIndex)
      {
        data.SnapsBefore[baseCurveIndex] = data.SnapsBefore[baseCurveIndex].RestoreAndRecreate(doc);
        if (isntUndo)
          data.SnapsBefore[baseCurveIndex].Node.EvaluateNode("");
      }
      
      for (int i = data.SnapsBefore.Count - 1; i >= 0; i--)
      {
        if (!data.BaseCurveIndex.Contains(i))
        {
          data.SnapsBefore[i] = data.SnapsBefore[i].RestoreAndRecreate(doc);
          if (isntUndo)
            data.SnapsBefore[i].Node.EvaluateNode("");
        }
      }

      doc.Views.Redraw();
    }

    /// <summary>
    /// Holds the selected objects, the snapshots taken before and after the join, and the
    /// SnapsBefore positions of the original base curves.
    /// </summary>
    public struct CommandData
    {
      public List<RhinoObject> BeforeObjs;

      public List<Snapshot> SnapsBefore;
      public List<Snapshot> SnapsAfter;

      public List<int> BaseCurveIndex;
      public CommandData(bool isDeleted)
      {
        BeforeObjs = new List<RhinoObject>();
        SnapsBefore = new List<Snapshot>();
        SnapsAfter = new List<Snapshot>();
        BaseCurveIndex = new List<int>();
      }
    }
  }
}
