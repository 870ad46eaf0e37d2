/*
 * Builds a constrained chain through the legacy flow. ChainCreateLegacyCmd.GetChainCore gathers
 * the chain core and its upstream nodes, and smooth and notch up-nodes are added as the mode
 * requests. The first and last links can then be taken out of the core and turned into start and
 * end constraints. ConstrainChain pops or pushes those links as the toggles change and previews a
 * freshly built node on each pass. After confirmation it finalizes the core and applies the
 * held-out links as constraints. SafeRun evaluates and registers the result and raises its display
 * order.
 */
using System;
using System.Collections.Generic;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("2327224d-196e-4dc3-a814-3c69fcee9f95")]
  public class ConstrainedChainCreateLegacyCmd : ExceptionSafeCommand
  {
    public ConstrainedChainCreateLegacyCmd() { Instance = this; }
    public static ConstrainedChainCreateLegacyCmd Instance { get; private set; }
    public override string EnglishName => "J_ConstrainedChainCreateLegacy";
    protected override string CommandContextHelpUrl => 
      System.IO.Path.Combine(Utility.DocPath, @"Pattern", @"constrainedchain.html#legacy");

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      ConstrainedChainNode chainNode = CreateChain(doc, mode);

      if (chainNode == null)
        return Result.Failure;

      if (chainNode.EvaluateNode(""))
      {
        NodeRegistry.RegisterNode(chainNode, true);
        doc.Objects.Select(chainNode.RhinoId);
        RhinoObject rhObj = Utility.FindObject(doc, chainNode.RhinoId);
        // Setting DisplayOrder to the current object count places the new chain above the existing
        // objects in drawing order.
        rhObj.Attributes.DisplayOrder = doc.Objects.Count;
        rhObj.CommitChanges();
        doc.Views.Redraw();
        return Result.Success;
      }
      return Result.Failure;
    }

    public enum AutomaticUpnodesMode
    {
      Ask,
      AddNone,
      AddSmoothes,
      AddNotches,
      AddBoth,
    };

    public ConstrainedChainNode CreateChain(RhinoDoc doc, RunMode mode, AutomaticUpnodesMode upNodesMode = AutomaticUpnodesMode.Ask)
    {

      var nodes = new List<DependantNode>();
      var chainCore =  ChainCreateLegacyCmd.GetChainCore(doc, mode, ref nodes);

      if (chainCore == null)
        return null;

      // Only Ask prompts the user and stores the answers; the other modes add a fixed combination
      // without prompting.
      switch (upNodesMode)
      {
        case AutomaticUpnodesMode.Ask:
          {
            bool smooth = Settings.GetBool(AddSmoothKey, false);
            bool notch = Settings.GetBool(AddNotchKey, false);
            if (!ChainCreateLegacyCmd.AskAutomaticUpNodes(doc, chainCore, ref nodes, ref smooth, ref notch))
              return null;

            Settings.SetBool(AddSmoothKey, smooth);
            Settings.SetBool(AddNotchKey, notch);
            break;
          }
        case AutomaticUpnodesMode.AddNone:
          ChainCreateLegacyCmd.AddAutomaticUpNodes(doc, chainCore, ref nodes, false, false);
          break;
        case AutomaticUpnodesMode.AddNotches:
          ChainCreateLegacyCmd.AddAutomaticUpNodes(doc, chainCore, ref nodes, false, true);
          break;
        case AutomaticUpnodesMode.AddSmoothes:
          ChainCreateLegacyCmd.AddAutomaticUpNodes(doc, chainCore, ref nodes, true, false);
          break;
        case AutomaticUpnodesMode.AddBoth:
          ChainCreateLegacyCmd.AddAutomaticUpNodes(doc, chainCore, ref nodes, true, true);
          break;
      }
      ConstrainedChainNode chainNode;
      // A core that cannot be constrained is turned straight into a node, without the first and
      // last toggles.
      if (chainCore.CanBeConstrained())
        chainNode = ConstrainChain(doc, chainCore, nodes);
      else
        chainNode = IxdeTo.ChainCurveNode.FromChainCore<ConstrainedChainNode>(doc, chainCore, nodes);

      if (chainNode != null)
      {
        // Drops up-nodes that the finished chain does not reference.
        chainNode.RemoveUnusedUpNodes();
      }
      return chainNode;
    }

    public ConstrainedChainNode ConstrainChain(RhinoDoc doc, ChainCore core, List<DependantNode> upNodes)
    {
      var startHintOpt = new OptionToggle(Settings.GetBool(StartOptionKey, false), "No", "Yes");
      var endHintOpt = new OptionToggle(Settings.GetBool(EndOptionKey, false), "No", "Yes");
      
      using (var gOpt = new GetOption())
      {
        gOpt.SetCommandPrompt(I18n.Tr("Toggle first/last segment"));
        gOpt.AcceptNothing(true);
        int startOptionInd = gOpt.AddOptionToggle("First", ref startHintOpt);
        int endOptionInd = gOpt.AddOptionToggle("Last", ref endHintOpt);

        ChainCurveNode.Create(doc);

        // A toggle that is off means its end link is popped from the core and held; a held link is
        // non-null exactly while its end is left out.
        var pushedStartHint = startHintOpt.CurrentValue ? null : core.PopFirstLink();
        var pushedLastHint = endHintOpt.CurrentValue ? null : core.PopLastLink();
        using (PreviewConduit conduit = new PreviewConduit(doc))
        {
          conduit.CurveThickness = 3;

          GetResult res = GetResult.Option;
          while (res == GetResult.Option)
          {
            // A fresh node is built from the current core on every pass, only to supply the
            // preview curve.
            var constrainedChain = ChainCurveNode.FromChainCore<ConstrainedChainNode>(doc, core, upNodes);
            conduit.CurveToDraw = constrainedChain.CreateGeometry(null, "", false);
            doc.Views.Redraw();

            // Get runs before the option index is read, and any option selection keeps the loop
            // going.
            res = gOpt.Get();
            int optIdx = gOpt.OptionIndex();
            if (optIdx == startOptionInd)
            {
              // Switching off pops the link only if it is not already held, and switching on
              // pushes the held link back, so a link is never popped twice or pushed twice.
              if (!startHintOpt.CurrentValue)
              {
                if (pushedStartHint == null)
                  pushedStartHint = core.PopFirstLink();
              }
              else if (pushedStartHint != null)
              {
                core.PushFirstLink(pushedStartHint);
                pushedStartHint = null;
              }
            }
            else if (optIdx == endOptionInd)
            {
              if (!endHintOpt.CurrentValue)
              {
                if (pushedLastHint == null)
                  pushedLastHint = core.PopLastLink();
              }
              else if (pushedLastHint != null)
              {
                core.PushLastLink(pushedLastHint);
                pushedLastHint = null;
              }
            }
          }

          // On cancel the command returns null before finalizing; held links are not pushed back
          // into the core.
          if (res == GetResult.Cancel)
            return null;
        }

        // The held links go to FinalizeConstrained and then supply each end's constraint, namely
        // the link's node and its constraint parameter.
        core.FinalizeConstrained(doc, pushedStartHint, pushedLastHint);
        Settings.SetBool(StartOptionKey, startHintOpt.CurrentValue);
        Settings.SetBool(EndOptionKey, endHintOpt.CurrentValue);

        var chainNode = ChainCurveNode.FromChainCore<ConstrainedChainNode>(doc, core, upNodes);

        if (pushedStartHint != null)
          chainNode.SetStartConstraint(pushedStartHint.ThisNode, pushedStartHint.GetConstrainParam(doc));
        if (pushedLastHint != null)
          chainNode.SetEndConstraint(pushedLastHint.ThisNode, pushedLastHint.GetConstrainParam(doc));
        return chainNode;
      }
    }

    /// <summary>
    /// Settings keys for the legacy toggles and for the smooth and notch answers in Ask mode.
    /// </summary>
    const string StartOptionKey = "start-option-toggle";
    const string EndOptionKey = "end-option-toggle";
    const string AddSmoothKey = "constrained-chain-create-legacy-addsmooth-key";
    const string AddNotchKey = "constrained-chain-create-legacy-addnotch-key";
  }

}
