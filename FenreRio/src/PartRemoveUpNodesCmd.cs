/*
 * Removes every chain-up-type node from every pattern part, hidden or visible, after a
 * confirmation when run interactively. Nodes are first collected per part and then removed, and
 * that same per-part mapping is the undo tag: undo adds the nodes back, redo removes them again.
 */
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using System.Collections.Generic;
using System.IO;
using Rhino.UI;

namespace FenreRio
{
  public class PartRemoveUpNodesCmd : ExceptionSafeCommand
  {
    public PartRemoveUpNodesCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the PartRemoveUpNodesCmd command.</summary>
    public static PartRemoveUpNodesCmd Instance { get { return _instance; } }
    static PartRemoveUpNodesCmd _instance;

    public override string EnglishName { get { return "J_PartRemoveUpNodes"; } }
    protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Parts", "removeupnodes.html");

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      uint docId = Utility.GetIdFromDoc(doc);
      if (!PartManager.ExistsForDoc(docId))
        return Result.Cancel;

      PartManager manager = PartManager.AcquireFromDocId(docId);
      // Every part gets an entry even with no matching nodes, so the prompt's part count is all
      // parts, not affected ones. Example: 5 parts with chain-up nodes in only 2 still reads "from
      // 5 parts".
      Dictionary<PatternPart, List<PatternNode>> parts = new Dictionary<PatternPart, List<PatternNode>>();
      int entityCount = 0;
      foreach (PatternPart part in manager.GetPatternParts(PartManager.VisibleState.All))
      {
        parts.Add(part, new List<PatternNode>());
        // Collecting first and removing in a later loop keeps part.Nodes unchanged while it is
        // enumerated.
        foreach (PatternNode node in part.Nodes)
        {
          if (node.IsChainUpNodeType)
          {
            parts[part].Add(node);
            ++entityCount;
          }
        }
      }

      // Scripted runs skip the prompt and remove without asking.
      if (mode == RunMode.Interactive)
      {
        if (Dialogs.ShowMessage($"{entityCount} {I18n.Tr("entities will be removed from")} {parts.Count} {I18n.Tr("parts. Do you want to proceed? ")}",
          I18n.Tr("Clean parts"), ShowMessageButton.YesNo, ShowMessageIcon.Warning) != ShowMessageResult.Yes)
        {
          return Result.Cancel;
        }
      }

      foreach (KeyValuePair<PatternPart, List<PatternNode>> kvp in parts)
      {
        PatternPart part = kvp.Key;
        foreach (PatternNode node in kvp.Value)
        {
          part.RemoveNode(node);
        }
      }

      RegisterUndo(doc, "Remove upNodes undo", parts);

      return Result.Success;
    }

    /// <summary>
    /// Undo and redo work on the part objects stored in the tag rather than looking parts up by
    /// name.
    /// </summary>
    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      var partsToNodes = tag as Dictionary<PatternPart, List<PatternNode>>;
      if (isRedo)
      {
        foreach (KeyValuePair<PatternPart, List<PatternNode>> kvp in partsToNodes)
        {
          PatternPart part = kvp.Key;
          foreach (PatternNode node in kvp.Value)
          {
            part.RemoveNode(node);
          }
        }
      }
      else
      {
        foreach (KeyValuePair<PatternPart, List<PatternNode>> kvp in partsToNodes)
        {
          PatternPart part = kvp.Key;
          foreach (PatternNode node in kvp.Value)
          {
            part.AddNode(node);
          }
        }
      }
    }
  }
}
