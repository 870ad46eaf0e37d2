/*
 * Replaces several curves at once in the pattern chains the user selects, taking the curves as
 * alternating pairs of old curve and new curve. Exec gathers the chains, keeps their shared
 * ancestors other than notch, smooth-corner and size-code nodes, then collects the pairs in
 * GetReplacingPairs while NodePairConduit draws each pair in one colour. For each pair the
 * selected chains and the old curve's notch, smooth-corner and size-code dependants are rewired
 * without evaluation; an up node that unselected chains also use is first cloned for them through
 * SaveUpnodeToDuplicate and CloneSharedUpnode. All touched nodes are evaluated together at the
 * end, between undo and redo snapshots.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using IxdeTo;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using Rhino.Render.ChangeQueue;

namespace FenreRio
{  [System.Runtime.InteropServices.Guid("3613fe62-2b54-435d-8b32-72e70f1bea27")]
  public class ReplaceMultipleCurvesCmd : NodeEditCommand
  {
    /// <summary>
    /// Set by the constructor, so Instance returns the most recently built command object, or null
    /// before one exists.
    /// </summary>
    static ReplaceMultipleCurvesCmd _instance;
    public ReplaceMultipleCurvesCmd()
    {
      _instance = this;
    }

    public static ReplaceMultipleCurvesCmd Instance
    {
      get { return _instance; }
    }

    public override string EnglishName => "J_ReplaceMultipleCurves";

    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\chainutils.html#replace_multi";

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      List<ChainCurveNode> chains = new List<ChainCurveNode>();
      // GetChains fails when the pick does not end with objects, and the list can still be empty
      // when none of the picked objects is a chain; both end the command with Failure.
      if (!GetChains(doc, mode, chains) || chains.Count == 0)
        return Result.Failure;

      // Notch, smooth-corner and size-code nodes are removed from the shared set in a second loop,
      // because the set cannot change while it is being enumerated.
      HashSet<Guid> chainsCommonParents = PatternUtility.GetCommonAncestor(chains);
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

      List<PatternNode> targetNodes = new List<PatternNode>();
      List<PatternNode> newNodes = new List<PatternNode>();
      if (!GetReplacingPairs(doc, mode, chains, chainsCommonParents, targetNodes, newNodes))
        return Result.Failure;
      
      // Enter at the very first prompt leaves no targets; Enter at a replacement prompt leaves one
      // more target than replacements, caught by the next check.
      if (targetNodes.Count == 0)
      {
        RhinoApp.WriteLine(I18n.Tr("No curves selected"));
        return Result.Failure;
      }

      if (targetNodes.Count != newNodes.Count)
      {
        RhinoApp.WriteLine(I18n.Tr("The number of curves to be replaced does not match the number of replacing curves"));
        return Result.Failure;
      }

      // Targets and replacements are snapshotted before any rewiring; chains and dependants are
      // snapshotted later, once each, as they are first met.
      foreach (PatternNode node in targetNodes)
      {
        FillUndoSnapshot(node);
      }
      foreach (PatternNode node in newNodes)
      {
        FillUndoSnapshot(node);
      }

      List<DependantNode> nodesToReevaluate = new List<DependantNode>();
      // Maps an up node shared with the selected chains to the unselected chains that use it;
      // filled while scanning chains and read when the same node turns up as a notch,
      // smooth-corner or size-code dependant.
      Dictionary<PatternNode, List<ChainCurveNode>> upNodeDups = new Dictionary<PatternNode, List<ChainCurveNode>>();

      // The same node can appear here several times when chains share up nodes; the list is only
      // used with Contains.
      List<PatternNode> upNodes = new List<PatternNode>();
      foreach (ChainCurveNode chain in chains)
      {
        upNodes.AddRange(chain.GetUpNodes());
      }

      for (int i = 0; i < targetNodes.Count; ++i)
      {
        PatternNode targetNode = targetNodes[i];

        // Chains that depend on the target but were not selected keep their wiring; only their up
        // nodes that the selected chains also have are recorded for cloning.
        foreach (var dependantChain in targetNode.GetDependants<ChainCurveNode>(true))
        {
          bool toSave = true;
          foreach (ChainCurveNode chain in chains)
          {
            if (dependantChain.RhinoId == chain.RhinoId)
            {
              toSave = false;
              break;
            }
          }
          if (toSave)
          {
            // Find out if the chain is a child of a selected node
            foreach (PatternNode upnode in dependantChain.GetUpNodes())
            {
              if (upNodes.Contains(upnode))
                SaveUpnodeToDuplicate(upNodeDups, upnode, dependantChain);
            }
            continue;
          }

          // A selected chain is rewired to the paired replacement, skipped when both picks have
          // the same id; the Contains check keeps one snapshot per chain even when several targets
          // reach it.
          if (targetNode.RhinoId != newNodes[i].RhinoId)
          {
            if (!nodesToReevaluate.Contains(dependantChain))
            {
              FillUndoSnapshot(dependantChain);
              nodesToReevaluate.Add(dependantChain);
            }
            dependantChain.ReplaceAncestorWithoutEvaluation(targetNode, newNodes[i]);
          }
        }

        var targetDependants = new List<DependantNode>(targetNode.GetDependants<NotchNode>(true));
        targetDependants.AddRange(targetNode.GetDependants<SmoothCornerNode>(true));
        targetDependants.AddRange(targetNode.GetDependants<SizeCodeNode>(true));

        foreach (var depend in targetDependants)
        {
          if (!nodesToReevaluate.Contains(depend))
          {
            FillUndoSnapshot(depend);
            nodesToReevaluate.Add(depend);
          }

          // Order matters: the clone is made while the dependant still points at the target, so
          // the unselected chains are moved onto a copy wired to the old curve, and only then is
          // the original rewired. CloneSharedUpnode's return value is not checked.
          PatternNode upNode = depend;
          if (upNodeDups.ContainsKey(upNode))
          {
            var upNodeChains = upNodeDups[upNode];
            CloneSharedUpnode(doc, depend, nodesToReevaluate, upNodeChains);
          }
          
          // There are also dependants that aren't in the upnode table, but they need to be updated as well
          if (upNodes.Contains(depend))
            depend.ReplaceAncestorWithoutEvaluation(targetNode, newNodes[i]);
        }
      }

      // Evaluation waits until every pair is wired, so a node reached by several pairs is
      // evaluated once with all its replacements in place.
      foreach (DependantNode node in nodesToReevaluate)
      {
        node.EvaluateNode();
      }

      foreach (PatternNode node in targetNodes)
      {
        FillRedoSnapshot(node);
      }
      foreach (PatternNode node in newNodes)
      {
        FillRedoSnapshot(node);
      }
      foreach (DependantNode node in nodesToReevaluate)
      {
        FillRedoSnapshot(node);
      }

      return Result.Success;
    }

    /// <summary>
    /// Pre-selection is disabled so objects selected before the command are not taken; a pick
    /// ending with Nothing or Esc returns false.
    /// </summary>
    private bool GetChains(RhinoDoc doc, RunMode mode, List<ChainCurveNode> chains)
    {
      using (NodeLocker.AllExcept<ChainCurveNode>(doc))
      {
        using (CustomGetObject getChain = new CustomGetObject(doc, mode))
        {
          getChain.DisablePreSelect();
          getChain.AcceptNothing(true);
          getChain.SetCommandPrompt(I18n.Tr("Select a chain or press Enter to confirm"));
          if (getChain.GetMultiple(1, 0) != Rhino.Input.GetResult.Object)
            return false;

          for (int i = 0; i < getChain.ObjectCount; i++)
          {
            ChainCurveNode node = getChain.GetNodeAt(i) as ChainCurveNode;
            if (node != null)
              chains.Add(node);
          }
          doc.Views.Redraw();
        }
      }

      return true;
    }

    /// <summary>
    /// A counter alternates the picks: even values (0, 2, 4, ...) ask for a curve to replace, odd
    /// values for its replacement. Enter at any prompt sets confirmed and the continue ends the
    /// loop; any other non-object result returns false, and the using still disables the conduit.
    /// </summary>
    private static bool GetReplacingPairs(RhinoDoc doc, RunMode mode, List<ChainCurveNode> chains, HashSet<Guid> chainsCommonParents, List<PatternNode> targetNodes, List<PatternNode> newNodes)
    {
      using var conduit = new NodePairConduit(doc);
      bool confirmed = false;
      int i = 0;
      conduit.Enabled = true;

      // Targets may come only from the shared ancestors; replacements from every active node
      // except boundaries, the selected chains and anything depending on them.
      var activeIds = chainsCommonParents.ToList();
      var allActive = NodeRegistry.GetAllActive<PatternNode>(doc);
      var boundaries = NodeRegistry.GetAllActive<BoundaryNode>(doc);
      allActive.RemoveAll(x => boundaries.Contains(x));
      List<PatternNode> chainDependants = new List<PatternNode>();
      foreach (ChainCurveNode chain in chains)
      {
        chainDependants.AddRange(chain.GetDependants<DependantNode>(true));
      }
      allActive.RemoveAll(x => chainDependants.Contains(x));
      allActive.RemoveAll(x => chains.Contains(x));
      while (!confirmed)
      {
        using (CustomGetObject gets = new CustomGetObject(doc, mode))
        {
          gets.DisablePreSelect();
          gets.AcceptNothing(true);

          bool targetPick = i % 2 == 0;
          NodeLocker allExceptLocker = null;

          if (targetPick)
          {
            // The locker is chosen per pick and handed to the using block, which disposes it
            // before the next prompt.
            allExceptLocker = NodeLocker.AllExceptList(doc, activeIds);
          }
          else
          {
            var m = allActive.Select(x => x.RhinoId).ToList();
            allExceptLocker = NodeLocker.AllExceptList(doc, m);
          }

          using (allExceptLocker)
          {
            string prompt = "";
            if (targetPick)
            {
              prompt = i == 0 ? I18n.Tr("Select the curve to replace") : I18n.Tr("Select another curve to replace, or press Enter to confirm");
            }
            else
            {
              prompt = I18n.Tr("Select the curve that will replace the previously selected one");
            }
            gets.SetCommandPrompt(prompt);
            var result = gets.Get();
            if (result == Rhino.Input.GetResult.Nothing)
            {
              confirmed = true;
              continue;
            }
            else if (result != Rhino.Input.GetResult.Object)
              return false;

            // Every pick goes into the conduit's list, so consecutive entries form a pair; a
            // target leaves both pools and cannot be picked again in either role, while a
            // replacement leaves only the replacement pool.
            PatternNode node = gets.GetNode();
            conduit.nodes.Add(node);
            if (targetPick)
            {
              targetNodes.Add(node);
              activeIds.Remove(node.RhinoId);
              allActive.Remove(node);
            }
            else
            {
              newNodes.Add(node);
              allActive.Remove(node);
            }
            doc.Objects.UnselectAll();
          }
        }

        ++i;
      }

      conduit.Enabled = false;
      return true;
    }

    /// <summary>
    /// Creates the list on a key's first sighting and appends afterwards; the same chain can be
    /// added twice if it reaches one up node through two targets.
    /// </summary>
    private void SaveUpnodeToDuplicate(Dictionary<PatternNode,List<ChainCurveNode>> dictionary,PatternNode node, ChainCurveNode chain)
    {
      if (dictionary.ContainsKey(node))
      {
        dictionary[node].Add(chain);
        return;
      }

      List<ChainCurveNode> list = new List<ChainCurveNode>();
      list.Add(chain); 
      dictionary.Add(node, list);
    }

    /// <summary>
    /// Returns false if duplication or evaluation fails, before anything is registered; if the
    /// registered duplicate has no document object, false is returned with the duplicate left
    /// registered.
    /// </summary>
    private bool CloneSharedUpnode(RhinoDoc doc, DependantNode upnode, List<DependantNode> nodesToUndo, List<ChainCurveNode> chains)
    {
      // Duplicate the upnode to create a "sibling", so we can apply changes to it without affecting the unselected children
      DependantNode duplicatedNode = upnode.DuplicateNode();

      if (duplicatedNode == null)
      {
        return false;
      }

      if (!duplicatedNode.EvaluateNode())
      {
        return false;
      }

      NodeRegistry.RegisterNode(duplicatedNode, true);
      RhinoObject dupObject = Utility.FindObject(doc, duplicatedNode.RhinoId);
      if (dupObject == null)
        return false;

      // Store the hint on the new curve, then remove the hint of the old curve away so it doesn't shift off in the future
      foreach (ChainCurveNode chainNode in chains)
      {
        // Only the first hint on the original is removed; the break right after Remove ends the
        // enumeration before it could resume over the changed collection. The replacement hint is
        // pushed at parameter 0.5.
        foreach (ChainCurveNode.ChainHint c_hint in chainNode.Hints)
        {
          if (c_hint.RhinoId == upnode.RhinoId)
          {
            chainNode.Hints.Remove(c_hint);
            break;
          }
        }
        chainNode.PushHint(dupObject.Id, 0.5);
      }

      // Adding the duplicate to the caller's list makes it evaluated again and given a redo
      // snapshot with the rest.
      FillUndoSnapshot(duplicatedNode);
      nodesToUndo.Add(duplicatedNode);
      return true;
    }

    /// <summary>
    /// Draws every picked curve on top of the scene, colouring each target and its replacement
    /// alike.
    /// </summary>
    private class NodePairConduit : ZalmedexDisplayConduit, IDisposable
    {
      public List<PatternNode> nodes = new List<PatternNode>();
      Color[] colors = new Color[] { Color.Green, Color.Brown, Color.Chartreuse, Color.Cyan, Color.Magenta, Color.DarkSalmon, Color.DarkTurquoise,
				Color.Orange, Color.Pink, Color.Sienna, Color.Yellow, Color.Red, Color.AliceBlue, Color.SaddleBrown,
				Color.LimeGreen, Color.BurlyWood, Color.CadetBlue, Color.Coral, Color.Plum, Color.LightYellow, Color.Firebrick,
				Color.DarkOrange, Color.Aqua, Color.Gold, Color.MintCream, Color.Violet, Color.YellowGreen, Color.DarkSeaGreen,
				Color.Peru, Color.LightSteelBlue };

      public NodePairConduit(RhinoDoc doc) : base(doc)
      {
      }

      protected override void PostDrawObjects(Rhino.Display.DrawEventArgs e)
      {
        if (!IsValidDoc(e))
          return;

        base.PostDrawObjects(e);

        for (int i = 0; i < nodes.Count; i++)
        {
          PatternNode node = nodes[i];
          // Integer division pairs the entries: nodes 0 and 1 use Green, 2 and 3 Brown, and pair
          // 30 (nodes 60 and 61) wraps back to Green across the 30 colours.
          int color_index = (i/2) % 30;
          e.Display.DrawCurve(node.GetCachedCurve(), colors[color_index], Utility.ScalePixels(2));
        }
      }

      /// <summary>
      /// Dispose only disables drawing, so the using in GetReplacingPairs switches the preview off
      /// on every exit path.
      /// </summary>
      public void Dispose()
      {
        Enabled = false;
      }
    }
  }
}
