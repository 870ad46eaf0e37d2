using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("563fdf05-a492-4905-a201-ac81a1ec716c")]
  public class PartPerBoundaryCmd : ExceptionSafeCommand
  {
    public PartPerBoundaryCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the PartPerBoundaryCmd command.</summary>
    public static PartPerBoundaryCmd Instance { get { return _instance; } }
    static PartPerBoundaryCmd _instance;
    public override string EnglishName { get { return "J_PartPerBoundary"; } }
    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Parts\\partmulti.html#boundary";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // Only active boundary nodes are considered; with none in the document the command cancels
      // without registering an undo.
      List<PatternNode> boundaries = NodeRegistry.GetAllActive<BoundaryNode>(Utility.GetIdFromDoc(doc));
      if (boundaries.Count == 0)
        return Result.Cancel;

      PartManager pManager = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(doc));
      Dictionary<PatternPart, PatternNode> partNodeMapping = new Dictionary<PatternPart, PatternNode>();
      foreach (PatternNode node in boundaries)
      {
        // A boundary that already belongs to any part is left alone, so running the command twice
        // creates no duplicate parts.
        if (node.GetPartNames().Length > 0)
          continue;
        // Skip Block part creation since too small
        if (MathHelper.CurveArea(node.GetCachedCurve()) < 0.01)
          continue;
        // Each part takes the next free name from the manager before being acquired, so names stay
        // unique as parts are added in this loop.
        string name = pManager.NextAvailablePartName;
        PatternPart part = pManager.Acquire(name);
        partNodeMapping.Add(part, node);
        part.AddNode(node);
        // Reset the part since this node might have never been assessed.
        pManager.AssessPart(doc, part.Name);
      }
      // The naming dialog only appears interactively and only when at least one part was created;
      // scripted runs keep the default names.
      if (mode == RunMode.Interactive && partNodeMapping.Count != 0)
      {
        using (SetPartNamesDialog dialog = new SetPartNamesDialog(new List<PatternPart>(partNodeMapping.Keys)))
        {
          EtoUtils.ShowSemiModalEto(dialog, doc);
          if (dialog.DialogResult == Eto.Forms.DialogResult.Cancel)
          {
            // Cancelling the dialog removes every part made in this run, detaching its node first,
            // so the document returns to its state before the command.
            foreach (KeyValuePair<PatternPart, PatternNode> kvp in partNodeMapping)
            {
              kvp.Key.RemoveNode(kvp.Value);
              pManager.Remove(kvp.Key.Name);
            }
            return Result.Cancel;
          }
          else
            RenameParts(dialog.PartNamesMapping, pManager);
        }
      }
      // The mapping keys are the part objects themselves; undo and redo rely on their names
      // staying as they are after renaming.
      RegisterUndo<Dictionary<PatternPart, PatternNode>>(doc, "Undo part per boundary", partNodeMapping);
      return Result.Success;
    }

    /// <summary>
    /// Renames run in two passes: a name may be held by another part that is renamed later in the
    /// first pass, so failed renames get one retry.
    /// </summary>
    void RenameParts(Dictionary<string, string> namesMap, PartManager manager)
    {
      Dictionary<PartLike, string> abortedRename = new Dictionary<PartLike, string>();
      // Do this per part to update the aboveList
      foreach (KeyValuePair<string, string> kvp in namesMap)
      {
        // Entries whose new name equals the current name are skipped, which avoids a needless call
        // to SetName.
        if (kvp.Value != kvp.Key)
        {
          PartLike part = manager.Get(kvp.Key);
          // If the name of the part was already changed for an existing part etc...
          if (!part.SetName(kvp.Value))
          {
            // Note that this name change could be done in a multiple iteration loop, 
            // for now do it one time at most
            abortedRename.Add(part, kvp.Value);
          }
        }
      }
      // If there were aborted rename, do it again since first pass should have done them possible. 
      foreach (KeyValuePair<PartLike, string> kvp in abortedRename)
      {
        // A rename that fails a second time keeps the default name and warns the user; there is no
        // third pass.
        if (!kvp.Key.SetName(kvp.Value))
        {
          Eto.Forms.MessageBox.Show(I18n.Tr("Multiple parts with same name, the default name will be kept"), I18n.Tr("Warning"),
            Eto.Forms.MessageBoxButtons.OK, Eto.Forms.MessageBoxType.Warning, Eto.Forms.MessageBoxDefaultButton.Default);
        }
      }
    }

    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      PartManager manager = PartManager.AcquireFromDoc(doc);
      Dictionary<PatternPart, PatternNode> mapping = tag as Dictionary<PatternPart, PatternNode>;
      // Undo detaches each node before removing its part; redo acquires the part by its recorded
      // name and attaches the node again.
      if (!isRedo)
      {
        foreach (KeyValuePair<PatternPart, PatternNode> kvp in mapping)
        {
          kvp.Key.RemoveNode(kvp.Value);
          manager.Remove(kvp.Key.Name);
        }
      }
      else
      {
        foreach (KeyValuePair<PatternPart, PatternNode> kvp in mapping)
        {
          manager.Acquire(kvp.Key.Name).AddNode(kvp.Value);
        }
      }
    }
  }
}
