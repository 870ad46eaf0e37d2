/*
 * Runs an interactive pick loop that builds a chain from picked curve nodes, then lets the user
 * opt into adding smooth-corner and notch dependants before the result becomes a registered chain
 * curve node. GetChainCore owns the loop: each pick is tried against a fixed series of checks
 * (up-node, impossible, last, first, visited), and only an unclaimed pick is pushed as a new link.
 * Every accepted change records an UndoStep, so undo reverses links and up-nodes in pick order.
 * SafeRun passes the collected up-nodes by ref to AskAutomaticUpNodes, which extends them, and
 * stores the two toggles in Settings; GetChainCore is public and static so the replace command
 * reuses the same loop.
 */
namespace FenreRio;

using System;
using System.Collections.Generic;
using System.IO;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;

[System.Runtime.InteropServices.Guid("0cdcbb0c-e3f7-4a18-a9db-fe8da12faf52")]
public class ChainCreateLegacyCmd : ExceptionSafeCommand
{
  /// <summary>
  /// Set by the constructor, so Instance returns the most recently constructed command object.
  /// </summary>
  static ChainCreateLegacyCmd _instance;

  public ChainCreateLegacyCmd() { _instance = this; }

  /// <summary>The only instance of the ChainCreateLegacyCmd command. </summary>
  public static ChainCreateLegacyCmd Instance => _instance;

  protected override string CommandContextHelpUrl
  {
    get => Path.Combine(Utility.DocPath, "Pattern", "chain.html#legacy");
  }

  public override string EnglishName => "J_ChainCreateLegacy";

  /// <summary>
  /// Settings keys that carry the last smooth and notch toggle choices into the next run of the
  /// command.
  /// </summary>
  private const string AddSmoothKey = "chain-create-legacy-addsmooth-key";
  private const string AddNotchKey = "chain-create-legacy-addnotch-key";

  /// <summary>
  /// One entry per accepted pick. For a link step, PickParam is the previous pick parameter from
  /// before the push and WasReversed is the preLastReversed output of PushLink. For an up-node step
  /// only WasUpNode matters, and undo removes the last up-node entry.
  /// </summary>
  class UndoStep
  {
    public double PickParam;
    public bool WasReversed;
    public bool WasUpNode;
  }

  /// <summary>
  /// Returns null only on Cancel. Enter ends the loop and returns the core as built, which may have
  /// no links. upNodes is appended to, never cleared, and up-node picks never become links.
  /// </summary>
  public static ChainCore? GetChainCore(RhinoDoc doc, RunMode mode, ref List<DependantNode> upNodes)
  {
    // Scratch node used for the planarity check, PushLink and preview geometry; it is not
    // registered here.
    ChainCurveNode chainNode = new ChainCurveNode();
    ChainCore chainCore = new ChainCore(chainNode);

    // keep track of which nodes have been added to the list of up-nodes already (avoid duplicates)
    HashSet<Guid> addedToUpnodes = new HashSet<Guid>();

    // The conduit is disposed when the loop ends, so the overlay vanishes before the caller
    // continues.
    using(PreviewConduit preview = new PreviewConduit(doc))
    {
      preview.CurveThickness = 3;

      var chainNodes = NodeRegistry.GetAllActive<ChainCurveNode>(doc);
      // Draws every visible active chain for context, keeping boundary chains in their own list so
      // they can be styled apart.
      foreach(var ccn in chainNodes)
      {
        if(preview == null || !ccn.IsVisible)
          continue;

        if(ccn is BoundaryNode bn)
          preview.BoundCurves.Add(bn.GetCachedCurve());
        else
          preview.ChainCurves.Add(ccn.GetCachedCurve());
      }
      doc.Views.Redraw();

      List<UndoStep> undoList = new();

      // pickParam is the selection parameter of the last pushed link, or -1 before any push, and
      // is passed to PushLink as the previous pick. thisReversed and preLastReversed hold
      // orientation outputs of the latest PushLink and feed the removal checks.
      double pickParam = -1;
      bool thisReversed = false;
      bool preLastReversed = false;
      using(CustomGetObject go = new CustomGetObject(doc, mode))
      {
        GetResult get = GetResult.Object;
        go.AcceptUndo(true);
        go.AcceptNothing(true);
        // Undo and every handled pick leave get as Object, so the loop continues; Enter (nothing)
        // or any other result ends it, and Cancel returns null.
        while (get == GetResult.Object)
        {
          go.DisablePreSelect();
          get = go.Get();

          if(get == GetResult.Object)
          {
            // The checks below are tried in order and the first that claims the pick wins. A pick
            // on the planarity check's failure path skips the preview refresh at the end of the
            // loop.
            PatternNode node = go.GetNode(true);
            double selection = go.SelectionParam;

            // don't allow non-planar curves
            if(GeometryUtility.AlertIfNonPlanar(new List<PatternNode>{chainNode, node}, false))
              continue;

            // A repeated up-node pick is ignored outright and records no undo step, so undo cannot
            // remove it twice.
            if(node is DependantNode cpn && cpn.IsChainUpNodeType)
            {
              // if not, add it to the preview list and click list
              if(!addedToUpnodes.Contains(cpn.RhinoId))
              {
                addedToUpnodes.Add(cpn.RhinoId);
                upNodes.Add(cpn);
                // The marker sits at the curve's midpoint by length.
                preview.PointsToDraw.Add(cpn.GetCachedCurve().PointAtNormalizedLength(0.5));
                // Undo pops the last entry of upNodes and of PointsToDraw together, which relies
                // on both lists growing in step with these up-node undo entries.
                undoList.Add(new UndoStep(){WasUpNode = true});
              }
            }
            else if(SelectingImpossibleNode(doc, chainCore, node, selection, preLastReversed))
            {
              RhinoApp.WriteLine(I18n.Tr("Cannot push last object to chain"));

              get = GetResult.Object;
            }
            else if(SelectingLastNode(doc, chainCore, node, undoList, selection,
              ref thisReversed, ref upNodes, ref pickParam, addedToUpnodes, preview))
            {
              get = GetResult.Object;
            }
            else if(SelectingFirstNode(doc, chainCore, node, undoList, selection, thisReversed))
            {
              get = GetResult.Object;
            }
            else if(SelectingVisitedNode(doc, chainCore, node, selection))
            {
              get = GetResult.Object;
            }
            else // otherwise, add it to the chain
            {
              // On failure nothing is recorded, so pickParam and the undo list stay as they were.
              if(!chainCore.PushLink(doc, chainNode!, node.RhinoId, selection, pickParam, out preLastReversed, out thisReversed))
              {
                RhinoApp.WriteLine(I18n.Tr("Cannot push last object to chain"));
              }
              else
              {
                // Stores pickParam before the next line overwrites it, so undo can restore the
                // previous pick.
                UndoStep undo = new(){
                  WasUpNode = false,
                  PickParam = pickParam,
                  WasReversed = preLastReversed
                };
                undoList.Add(undo);
                pickParam = selection;
              }
            }
          }
          // manage undo, same as backspace / delete
          else if (get == GetResult.Undo)
          {
            // Restores thisReversed and pickParam from the popped step; the boolean result is not
            // used here.
            ManageUndo(undoList, chainCore, ref upNodes, ref thisReversed, ref pickParam, addedToUpnodes, preview);
            get = GetResult.Object;
          }
          // cancel
          else if(get == GetResult.Cancel)
            return null;

          // Geometry is rebuilt after each handled result, including undo and the final Enter.
          Curve chainCurve = chainCore.CreateGeometry(doc, "", chainNode);

          // draw whole curve
          preview.CurveToDraw = chainCurve;

          // A short segment from 94% to 95% of the curve length draws an arrow near the end,
          // showing the chain's direction.
          if(chainCurve != null)
            preview.ArrowToDraw = new List<Line> { new Line(chainCurve.PointAtNormalizedLength(0.94), chainCurve.PointAtNormalizedLength(0.95)) };

          doc.Views.Redraw();
        }
      }
    }

    return chainCore;
  }

  /// <summary>
  /// Flow: pick links, choose automatic up-nodes, build the node, then register it only if it
  /// evaluates.
  /// </summary>
  protected override Result SafeRun(RhinoDoc doc, RunMode mode)
  {
    List<DependantNode> upNodes = new();

    ChainCore? chainCore = GetChainCore(doc, mode, ref upNodes);

    if(chainCore == null)
      return Result.Cancel;

    // Toggles start from the previous run's stored choices, defaulting to off.
    bool defAddSmooth = Settings.GetBool(AddSmoothKey, false);
    bool defAddNotch = Settings.GetBool(AddNotchKey, false);

    if(!AskAutomaticUpNodes(doc, chainCore, ref upNodes, ref defAddSmooth, ref defAddNotch))
      return Result.Cancel;

    // Reached only after the dialog is confirmed, so cancelling keeps the stored choices
    // unchanged.
    Settings.SetBool(AddSmoothKey, defAddSmooth);
    Settings.SetBool(AddNotchKey, defAddNotch);

    ChainCurveNode chainCurveNode = ChainCurveNode.FromChainCore<ChainCurveNode>(doc, chainCore, upNodes);
    // Drops up-nodes the finished chain does not use, such as picked or automatically added ones.
    chainCurveNode.RemoveUnusedUpNodes();

    // On evaluation failure the node is never registered and the command returns Failure.
    if(chainCurveNode.EvaluateNode())
    {
      NodeRegistry.RegisterNode(chainCurveNode, true); // evaluation succeeded, register the node
      doc.Objects.Select(chainCurveNode.RhinoId);
      var obj = Utility.FindObject(doc, chainCurveNode.RhinoId)!;
      // A display order equal to the object count places the new chain after existing objects in
      // draw order.
      obj.Attributes.DisplayOrder = doc.Objects.Count;
      obj.CommitChanges();
      doc.Views.Redraw();

      return Result.Success;
    }

    return Result.Failure;
  }

  // display dialog which lets the user toggle smooth and notch addition
  public static bool AskAutomaticUpNodes(RhinoDoc doc, ChainCore chainCore, ref List<DependantNode> upNodes, ref bool defAddSmooth, ref bool defAddNotch)
  {
    // The toggles are shown with No/Yes labels and start from the stored defaults.
    var smoothSwitch = new OptionToggle(defAddSmooth, "No", "Yes");
    var notchSwitch = new OptionToggle(defAddNotch, "No", "Yes");

    using (var preview = new PreviewConduit(doc))
    {
      preview.CurveThickness = 3;

      using(var getOption = new GetOption())
      {
        getOption.SetCommandPrompt(I18n.Tr("Toggle automatic addition for smooth and notch"));
        getOption.AddOptionToggle("AddNotch", ref notchSwitch);
        getOption.AddOptionToggle("AddSmooth", ref smoothSwitch);
        getOption.AcceptNothing(true);
        GetResult get = GetResult.Option;

        // Each option click returns Option and redraws the preview from the picked up-nodes plus
        // the currently enabled automatic ones; the HashSet removes duplicates. Enter accepts.
        while(get == GetResult.Option)
        {
          HashSet<DependantNode> previewUpNodes = new HashSet<DependantNode>(upNodes);

          if(notchSwitch.CurrentValue)
            previewUpNodes.UnionWith(FindAllNotches(doc, chainCore));

          if(smoothSwitch.CurrentValue)
            previewUpNodes.UnionWith(FindAllSmooth(doc, chainCore));

          preview.CurveToDraw = ChainCurveNode.FromChainCore<ChainCurveNode>(doc, chainCore, new List<DependantNode>(previewUpNodes)).CreateGeometry(upNodesToInclude:ChainCurveNode.Include.Nothing);
          doc.Views.Redraw();
          get = getOption.Get();
        }

        // Cancel returns false before any ref argument is written.
        if(get == GetResult.Cancel)
          return false;
      }
    }

    defAddNotch = notchSwitch.CurrentValue;
    defAddSmooth = smoothSwitch.CurrentValue;

    // Appends the found nodes to the real up-node list; the preview set above is discarded.
    AddAutomaticUpNodes(doc, chainCore, ref upNodes, smoothSwitch.CurrentValue, notchSwitch.CurrentValue);

    return true;
  }

  /// <summary>
  /// Appends smooth nodes first, then notches, skipping any already in upNodes, so existing order
  /// is kept and nothing is added twice.
  /// </summary>
  public static void AddAutomaticUpNodes(RhinoDoc doc, ChainCore chainCore, ref List<DependantNode> upNodes,  bool addSmooth, bool addNotch)
  {
    if(addSmooth)
    {
      HashSet<DependantNode> smoothNodes = FindAllSmooth(doc, chainCore);
      foreach(var sn in smoothNodes)
      {
        if(!upNodes.Contains(sn))
          upNodes.Add(sn);
      }
    }

    if(addNotch)
    {
      HashSet<DependantNode> notchNodes = FindAllNotches(doc, chainCore);
      foreach(var nn in notchNodes)
      {
        if(!upNodes.Contains(nn))
          upNodes.Add(nn);
      }
    }
  }

  /// <summary>
  /// Collects SmoothCornerNode dependants of each link's node, keeping only those that list that
  /// node among their ancestors.
  /// </summary>
  private static HashSet<DependantNode> FindAllSmooth(RhinoDoc doc, ChainCore chainCore)
  {
    HashSet<DependantNode> ret = new();

    foreach(var link in chainCore.Links)
    {
      PatternNode thisNode = NodeRegistry.Get(doc, link.ThisNode)!;
      List<SmoothCornerNode> smoothNodes = thisNode.GetDependants<SmoothCornerNode>(true);

      if(smoothNodes.Count > 0)
      {
        foreach(var sn in smoothNodes)
        {
          var snAncestors = sn.GatherAncestors();
          if(snAncestors.Contains(thisNode))
          {
            ret.Add(sn);
          }
        }
      }
    }

    return ret;
  }

  /// <summary>
  /// Unlike the smooth search, every NotchNode dependant of a link's node is taken with no ancestor
  /// check.
  /// </summary>
  private static HashSet<DependantNode> FindAllNotches(RhinoDoc doc, ChainCore chainCore)
  {
    HashSet<DependantNode> ret = new();

    foreach (var link in chainCore.Links)
    {
      PatternNode curNode = NodeRegistry.Get(doc, link.ThisNode)!;
      List<NotchNode> notches = curNode.GetDependants<NotchNode>(true);
      ret.UnionWith(notches);
    }

    return ret;
  }

  /// <summary>
  /// Pops the newest step. An up-node step removes the last up-node, its id from the duplicate
  /// guard and its marker; a link step restores thisReversed before PopLastLink, which takes it,
  /// and then restores lastPicked. Returns false when the list is empty.
  /// </summary>
  private static bool ManageUndo(List<UndoStep> undoList,
      ChainCore chainCore, ref List<DependantNode> upNodes, ref bool thisReversed, ref double lastPicked,
      HashSet<Guid> upnodeControlSet, PreviewConduit preview)
  {
    bool ret = false;

    if(undoList.Count > 0)
    {
        UndoStep lastStep = undoList[undoList.Count - 1];
        if(!lastStep.WasUpNode)
          thisReversed = lastStep.WasReversed;
        undoList.RemoveAt(undoList.Count - 1);

        if(lastStep.WasUpNode)
        {
          int lastIndex = upNodes.Count - 1;
          Guid id = upNodes[lastIndex].RhinoId;
          upnodeControlSet.Remove(id);
          upNodes.RemoveAt(lastIndex);
          preview.PointsToDraw.RemoveAt(preview.PointsToDraw.Count - 1);
          ret = true;
        }
        else
        {
          if(chainCore.PopLastLink(thisReversed))
            ret = true;

          lastPicked = lastStep.PickParam;
        }
      }

      return ret;
  }

  /// <summary>
  /// Removes the first link when its node is picked on the outer side of its constraint parameter:
  /// below it if the link IsFirst, above it if IsLast. Returns true whenever that zone is hit, even
  /// if removal fails; other picks on the first node fall through to the later checks.
  /// </summary>
  private static bool SelectingFirstNode(RhinoDoc doc, ChainCore chainCore,
      PatternNode node, List<UndoStep> undoList, double pickedParam, bool thisReversed)
  {
    bool ret = false;

    // if the ChainCore contains both last and first link the first is removed
    if(chainCore.Links.Count > 1 && node.RhinoId == chainCore.Links[0].ThisNode)
    {
      ChainCore.Link firstLink = chainCore.Links[0];

      double constrainParam = firstLink.GetConstrainParam(doc);

      if((pickedParam < constrainParam && firstLink.IsFirst()) || (pickedParam > constrainParam && firstLink.IsLast()))
      {
        ret = true;

        //Get the reverse state of the second link, now the first
        bool reversed = false;

        // The reverse state now passed for the new first link is read from the third link's undo
        // step when more than two links exist; otherwise the current thisReversed is used.
        var linkSteps = undoList.FindAll(s => !s.WasUpNode);
        if(linkSteps.Count > 2)
          reversed = linkSteps[2].WasReversed;
        else
          reversed = thisReversed;

        // remove first link from chain core
        if(chainCore.RemoveFirstLink(reversed))
          undoList.RemoveAt(undoList.FindIndex(s => !s.WasUpNode));
        else
          RhinoApp.WriteLine(I18n.Tr("Cannot remove the first object from the chain"));
      }
    }

    return ret;
  }

  /// <summary>
  /// True when the second-to-last link's curve is picked again and the intersection nearest the
  /// pick with the last curve is the one that link already uses, or when either intersection cannot
  /// be found. The used intersection is NextIsect normally and PrevIsect when the previous link was
  /// reversed.
  /// </summary>
  private static bool SelectingImpossibleNode(RhinoDoc doc, ChainCore chainCore,
      PatternNode node, double pickParam, bool preLastReverse)
  {
    if(chainCore.Links.Count > 1)
    {
      // the last two links in the chain
      var prevLink = chainCore.Links[chainCore.Links.Count - 2];
      var lastLink = chainCore.Links[chainCore.Links.Count - 1];

      if(node.RhinoId == prevLink.ThisNode)
      {
        Curve curve = NodeRegistry.Get(doc, node.RhinoId)!.GetCachedCurve();
        Curve prevCurve = NodeRegistry.Get(doc, lastLink.ThisNode)!.GetCachedCurve();

        double? prevLinkIntersNum;

        if(!preLastReverse)
          prevLinkIntersNum = FastIntersection.GetNumberIntersection(curve, prevCurve, prevLink.NextIsect, 0.0001)?.ParameterA;
        else
          prevLinkIntersNum = FastIntersection.GetNumberIntersection(curve, prevCurve, prevLink.PrevIsect, 0.0001)?.ParameterA;

        double? lastLinkIntersNum = FastIntersection.GetClosestIntersection(curve, prevCurve, pickParam, 0.0001)?.ParameterA;

        if(prevLinkIntersNum == null || lastLinkIntersNum == null || lastLinkIntersNum == prevLinkIntersNum)
          return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Claims any pick on the last link's node. With a single link it only prints a message;
  /// otherwise the last link is popped only if the pick lies past the constraint parameter in the
  /// chain's direction (above when not reversed, below when reversed).
  /// </summary>
  private static bool SelectingLastNode(RhinoDoc doc, ChainCore chainCore, PatternNode node,
      List<UndoStep> undoList, double pickedParam,
      ref bool thisReversed, ref List<DependantNode> upNodes, ref double lastPicked,
      HashSet<Guid> upnodeControlSet, PreviewConduit preview)
  {
    bool ret = false;

    // if the ChainCore contains the last link, it is removed
    if(chainCore.Links.Count > 0 && node.RhinoId == chainCore.Links[chainCore.Links.Count - 1].ThisNode)
    {
      ret = true;

      //Cannot remove last node if it is the only one
      if(chainCore.Links.Count < 2)
      {
        RhinoApp.WriteLine(I18n.Tr("Cannot remove the object from the chain"));
        return true;
      }

      double constrainParam = chainCore.Links[chainCore.Links.Count - 1].GetConstrainParam(doc);

      if((pickedParam < constrainParam && thisReversed) || (pickedParam > constrainParam && !thisReversed))
      {
        // Searches backward past up-node steps added after the last link to find that link's undo
        // step.
        int stepIndex = undoList.FindLastIndex(s => !s.WasUpNode);
        UndoStep linkStep = undoList[stepIndex];
        thisReversed = linkStep.WasReversed;
        undoList.RemoveAt(stepIndex);
        chainCore.PopLastLink(thisReversed);
        lastPicked = linkStep.PickParam;
      }

    }

    return ret;
  }

  /// <summary>
  /// Claims a pick on an interior link's curve that falls strictly between where it meets the
  /// previous and next curves, so an already used span is not pushed again. Example: prevParam 0.2,
  /// nextParam 0.7 and pick 0.5 is claimed, while pick 0.9 falls through to PushLink. If prevParam
  /// exceeds nextParam the interval is empty and nothing is claimed.
  /// </summary>
  private static bool SelectingVisitedNode(RhinoDoc doc, ChainCore chainCore,
      PatternNode node, double pickedParam)
  {
    bool ret = false;

    if(chainCore.Links.Count > 2)
    {
      //never test first or last link
      for(int i = 1; i < chainCore.Links.Count - 1; i++)
      {
        var link = chainCore.Links[i];

        if(node.RhinoId == link.ThisNode)
        {
          PatternNode curNode = NodeRegistry.Get(doc, link.ThisNode)!;
          PatternNode prevNode = NodeRegistry.Get(doc, link.PrevNode)!;
          PatternNode nextNode = NodeRegistry.Get(doc, link.NextNode)!;

          Curve curNodeCurve = curNode.GetCachedCurve();
          Curve prevNodeCurve = prevNode.GetCachedCurve();
          Curve nextNodeCurve = nextNode.GetCachedCurve();

          double prevParam = FastIntersection.GetNumberIntersection(curNodeCurve, prevNodeCurve, link.PrevIsect, 0.0001)!.ParameterA;
          double nextParam = FastIntersection.GetNumberIntersection(curNodeCurve, nextNodeCurve, link.NextIsect, 0.0001)!.ParameterA;

          if(pickedParam > prevParam && pickedParam < nextParam)
            return true;
        }
      }
    }
    return ret;
  }
}
