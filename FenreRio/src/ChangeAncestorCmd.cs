/*
 * Lets the user select two or more nodes and replace one generating line that all the dependant
 * ones share with another node. Exec keeps only the DependantNode instances from the selection and
 * asks PatternUtility.GetCommonAncestor for the ancestors they share. ReplaceAncestors snapshots
 * those ancestors and the dependants for undo. It then gets the replacement from a semi-modal
 * dialog when run interactively, or from two object picks when scripted, and records redo
 * snapshots last. If the dialog is cancelled, the undo snapshots are restored and the dependants
 * re-evaluated before returning false.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;

namespace FenreRio
{
  public class ChangeAncestorCmd : NodeEditCommand
  {
    public ChangeAncestorCmd() { Instance = this; }

    public static ChangeAncestorCmd Instance { get; private set; }

    public override string EnglishName => "J_ChangeGenLines";

    protected override string CommandContextHelpUrl => 
      System.IO.Path.Combine(Utility.DocPath, @"Pattern", @"transferdependants.html#changecommongen");

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      using (var go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(I18n.Tr("Select objects to replace common generating lines"));

        // GetMultiple(2, 0) requires at least two objects with no upper limit; a cancel or any
        // other non-object result ends with Result.Nothing.
        if (go.GetMultiple(2, 0) != Rhino.Input.GetResult.Object)
          return Result.Nothing;

        var allNodes = go.GetNodes();
        var depNodes = new List<DependantNode>();
        // Other node types are dropped without notice, because only dependant nodes take part in
        // the common-ancestor lookup.
        for (int i = 0; i < allNodes.Count; i++)
        {
          var node = allNodes[i] as DependantNode;
          if (node != null)
            depNodes.Add(node);
        }

        var intersection = PatternUtility.GetCommonAncestor(depNodes);
        if (intersection.Count == 0)
        {
          Rhino.RhinoApp.WriteLine(I18n.Tr("Objects have no common generating lines"));
          return Result.Nothing;
        }

        // The common ancestors are copied into a list of ids so ReplaceAncestors can match the
        // picked line with FindIndex.
        if (ReplaceAncestors(doc, mode, depNodes, new List<Guid>(intersection)))
          return Result.Success;
      }
      // Reached when ReplaceAncestors returns false: a cancelled dialog, a cancelled pick, or an
      // old line that is not among the common ancestors.
      return Result.Failure;
    }

    bool ReplaceAncestors(
      RhinoDoc doc,
      RunMode mode,
      List<DependantNode> depNodes,
      List<Guid> commonAncestor)
    {
      // Record undo information.
      var allAncestors = new List<PatternNode>();
      // Snapshots are taken before anything is changed, because the cancel path restores the
      // document from UndoSnapshot.
      for (int i = 0; i < commonAncestor.Count; i++)
      {
        var a = NodeRegistry.Get(doc, commonAncestor[i]);
        allAncestors.Add(a);
        FillUndoSnapshot(a);
      }

      for (int i = 0; i < depNodes.Count; i++)
        FillUndoSnapshot(depNodes[i]);

      // Get the ancestors to set.
      if (mode == RunMode.Interactive)
      {
        // The dialog receives the dependants and their shared ancestors and performs the
        // replacement itself; its Result tells whether the user confirmed.
        using (var dlg = new ChangeAncestorDialog(doc, depNodes, allAncestors))
        {
          dlg.ShowSemiModalEto(doc, null);
          if (!dlg.Result)
          {
            foreach (var s in UndoSnapshot)
              s.Restore();
            foreach (var n in depNodes)
              n.EvaluateNode();
            return false;
          }
        }
      }
      else
      {
        PatternNode oldAncestor;
        PatternNode newAncestor;
        using (var go = new CustomGetObject(doc, mode))
        {
          go.DisablePreSelect();
          if (go.Get() != Rhino.Input.GetResult.Object)
            return false;

          oldAncestor = go.GetNode();
        }

        // The picked old line is matched by RhinoId against the common ancestors, so picking a
        // line that only some dependants use is rejected.
        var index = commonAncestor.FindIndex(x => x == oldAncestor.RhinoId);
        if (index < 0)
        {
          Logger.Error($"Cannot find the ancestor");
          return false;
        }

        using (var go = new CustomGetObject(doc, mode))
        {
          go.DisablePreSelect();
          if (go.Get() != Rhino.Input.GetResult.Object)
            return false;

          newAncestor = go.GetNode();
        }

        // Each dependant's reference is swapped, and its dependant link is moved from the old node
        // to the new one, so the graph agrees in both directions.
        for (int i = 0; i < depNodes.Count; i++)
        {
          depNodes[i].ReplaceAncestorNode(oldAncestor, newAncestor, DependantNode.ReplacementType.Simple);
          oldAncestor.RemoveDependent(depNodes[i]);
          newAncestor.AddDependent(depNodes[i]);
        }
      }

      // Record redo information
      for (int i = 0; i < depNodes.Count; i++)
        FillRedoSnapshot(depNodes[i]);

      // The redo snapshot covers the dependants and the old common ancestors collected in
      // allAncestors.
      for (int i = 0; i < allAncestors.Count; i++)
        FillRedoSnapshot(allAncestors[i]);
      return true;
    }
  }
}
