/*
 * Swaps a curve shared by one or more pattern chains for another curve, after the user picks the
 * chains, then the old curve, then the new one. Each pick runs under its own NodeLocker: first
 * only chains are pickable, then only the shared ancestors left after removing notch,
 * smooth-corner and size-code nodes, then with the chains and their dependants passed to
 * NodeLocker.List. Notch, smooth-corner and size-code nodes hanging off the old curve are rewired
 * in place, or duplicated when more than one chain uses them. Each chain's hints on the old curve
 * are then carried to matching parameters on the new curve, between undo and redo snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("78f6c6ca-b85f-494a-89b0-98876683d3ec")]
  public class ReplaceHintCmd: NodeEditCommand
  {
    /// <summary>
    /// Set by the constructor, so Instance returns the most recently built command object, or null
    /// before one exists.
    /// </summary>
    static ReplaceHintCmd _instance;
    public ReplaceHintCmd()
    {
      _instance = this;
    }

    public static ReplaceHintCmd Instance
    {
      get { return _instance; }
    }

    public override string EnglishName => "J_ReplaceChainCurve";

    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\chainutils.html#replace";

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      List<ChainCurveNode> chains = new List<ChainCurveNode>();
      HashSet<Guid> chainsCommonParents;

      using (NodeLocker.AllExcept<ChainCurveNode>(doc))
      {
        using (CustomGetObject selChain = new CustomGetObject(doc, mode))
        {
          selChain.SetCommandPrompt(I18n.Tr("Select the chain or boundary to edit"));
          // GetMultiple(1, 0) asks for at least one object with no upper limit; any other result,
          // such as Esc, cancels the command.
          if (selChain.GetMultiple(1, 0) != Rhino.Input.GetResult.Object)
            return Result.Cancel;

          for (int i = 0; i < selChain.ObjectCount; i++)
          {
            // Picks that are not chains are dropped here, so the list can end up empty.
            ChainCurveNode node = selChain.GetNodeAt(i) as ChainCurveNode;
            if (node != null)
              chains.Add(node);
          }
        }
      }

      if (chains.Count == 0)
      {
        RhinoApp.WriteLine(I18n.Tr("Selected object isn't a chain/boundary"));
        return Result.Failure;
      }

      // Notch, smooth-corner and size-code nodes are taken out of the shared set, leaving ordinary
      // curves to choose from; removal happens in a second loop because the set cannot change
      // while it is enumerated.
      chainsCommonParents = PatternUtility.GetCommonAncestor(chains);
      List<Guid> dependants = new List<Guid>();
      foreach (Guid id in chainsCommonParents)
      {
        PatternNode n = NodeRegistry.Get(doc, id);
        if (n is NotchNode || n is SmoothCornerNode || n is SizeCodeNode)
          dependants.Add(id);
      }
      foreach (Guid depend in dependants)
      {
        chainsCommonParents.Remove(depend);
      }

      if (chainsCommonParents.Count == 0)
      {
        RhinoApp.WriteLine(I18n.Tr("Selected chains/boundaries have no lines in common"));
        return Result.Cancel;
      }

      PatternNode fromNode;
      RhinoObject fromObject;

      using (NodeLocker.AllExceptList(doc, chainsCommonParents.ToList()))
      {
        using (CustomGetObject selFrom = new CustomGetObject(doc, mode))
        {
          selFrom.SetCommandPrompt(I18n.Tr("Select the first curve"));
          if (selFrom.Get() != Rhino.Input.GetResult.Object)
            return Result.Cancel;
          fromNode = selFrom.GetNode();
          if (fromNode == null)
            return Result.Cancel;
          fromObject = selFrom.Obj;
        }
      }

      // Find our active ranges
      doc.Objects.UnselectAll();
      // The chains and every node depending on them, recursively, make up the list handed to
      // NodeLocker.List for the second pick.
      List<Guid> activeRanges = new List<Guid>();
      foreach (ChainCurveNode chain in chains)
      {
        var dependantsOfChain = chain.GetDependants<DependantNode>(true);
        foreach (DependantNode dependant in dependantsOfChain)
        {
          activeRanges.Add(dependant.RhinoId);
        }
        activeRanges.Add(chain.RhinoId);
      }
      PatternNode toNode;
      RhinoObject toObject;

      using (NodeLocker.List(doc, activeRanges))
      {
        using (CustomGetObject selTo = new CustomGetObject(doc, mode))
        {
          selTo.SetCommandPrompt(I18n.Tr("Select the other curve"));
          if (selTo.Get() != Rhino.Input.GetResult.Object)
            return Result.Cancel;
          toNode = selTo.GetNode();
          if (toNode == null)
            return Result.Cancel;
          toObject = selTo.Obj;
        }
      }

      // Chains are cleaned and snapshotted before anything else, in list order, so UndoSnapshot[i]
      // in the loop below is the snapshot of chains[i].
      foreach (ChainCurveNode node in chains)
      {
        node.CleanUp();
        FillUndoSnapshot(node);
      }
      FillUndoSnapshot(fromNode);
      FillUndoSnapshot(toNode);

      var dependants2 = new List<DependantNode>(fromNode.GetDependants<NotchNode>(true));
      dependants2.AddRange(fromNode.GetDependants<SmoothCornerNode>(true));
      dependants2.AddRange(fromNode.GetDependants<SizeCodeNode>(true));

      List<PatternNode> nodesToReevaluate = new List<PatternNode>(dependants2.Count);

      foreach (DependantNode notch in dependants2)
      {
        foreach (ChainCurveNode chain in chains)
        {
          // A dependant feeding more than one chain is not rewired in place: the chain gets a hint
          // on the original at parameter 0, and a duplicate rewired to toNode is evaluated,
          // registered and hinted; if its evaluation fails the duplicate is deleted.
          if (notch.Dependant.Contains(chain.RhinoId))
          {
            // Cloning nodes is only really necessary for Notches, but we do it too for SmoothCorners and SizeCodes...
            // ...just to be safe.
            if (notch.GetDependants<ChainCurveNode>(false).Count > 1)
            {
              chain.PushHint(notch.RhinoId, 0);
              DependantNode duplicate = notch.DuplicateNode();
              duplicate.ReplaceAncestorWithoutEvaluation(fromNode, toNode, 0);

              if (duplicate.EvaluateNode())
              {
                NodeRegistry.RegisterNode(duplicate, true);
                chain.PushHint(duplicate.RhinoId, 0);
              }
              else {
                Utility.DeleteNodeAndReturnFailure(duplicate, doc);
              }
            }
            else
            {
              // A dependant feeding at most one chain is rewired in place and queued for
              // re-evaluation after the chains; break stops it being rewired again for a later
              // chain.
              FillUndoSnapshot(notch);
              nodesToReevaluate.Add(notch);
              notch.ReplaceAncestorNode(fromNode, toNode, 0);
              break;
            }
          }
        }
      }

      for (int i = 0; i < chains.Count; ++i)
      {
        ChainCurveNode chain = chains[i];

        // The parameters are copied so that the hints pushed below cannot change the list being
        // walked.
        var hintsToReplace = new List<double>(chain.Hints.Find(x => x.RhinoId == fromNode.RhinoId).RefParam);

        foreach (double t in hintsToReplace)
        {
          // Each old parameter t is mapped through space: ClosestPoint overwrites newParam with
          // the new curve's parameter nearest to the old curve's point at t, so a hint at the old
          // curve's midpoint lands where the new curve passes closest to that point.
          Point3d p = fromNode.GetCachedCurve().PointAt(t);

          double newParam = t;
          toNode.GetCachedCurve().ClosestPoint(p, out newParam);

          chain.PushHint(fromObject.Id, t);
          chain.PushHint(toObject.Id, newParam);
        }

        // A chain that fails to evaluate is restored from its own snapshot; after each chain that
        // succeeds, all queued dependants are evaluated again.
        if (!chain.EvaluateNode())
        {
          UndoSnapshot[i].Restore();
        }
        else
        {
          foreach (PatternNode n in nodesToReevaluate)
          {
            n.EvaluateNode();
          }
        }
        chain.CleanUp();
      }

      // Redo snapshots cover the same chains and curves as the undo ones, plus the dependants
      // rewired in place.
      foreach (ChainCurveNode node in chains)
      {
        FillRedoSnapshot(node);
      }
      FillRedoSnapshot(fromNode);
      FillRedoSnapshot(toNode);
      foreach (PatternNode node in nodesToReevaluate)
      {
        FillRedoSnapshot(node);
      }

      return Result.Success;
    }
  }
}
