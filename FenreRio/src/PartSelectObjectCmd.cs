/*
 * Selects in the document every Rhino object behind the nodes and valid annotations of the parts
 * chosen in the Parts panel. Multi-object nodes add each of their object ids, other nodes their
 * single Rhino id. No undo record is made.
 */
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using System;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("d339ec49-0fc0-4b43-beb8-d44e9bd31c5f")]
  public class PartSelectObjectCmd : ExceptionSafeCommand
  {
    public PartSelectObjectCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the PartSelectObjectCmd command.</summary>
    public static PartSelectObjectCmd Instance { get { return _instance; } }
    static PartSelectObjectCmd _instance;
    public override string EnglishName { get { return "J_PartSelectObject"; } }
    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Parts\\partmove.html#select";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      uint docId = Utility.GetIdFromDoc(doc);
      if (!PartManager.ExistsForDoc(docId))
        return Result.Cancel;

      PartManager manager = PartManager.AcquireFromDocId(docId);
      // If the Parts panel is missing or is not an IPartPanel, the command returns Failure rather
      // than Cancel.
      object _panel = Panels.GetPanel(JPanels.PanelGuids[JPanels.PanelType.Parts], doc);
      IPartPanel panel = _panel as IPartPanel;
      if (panel == null)
        return Result.Failure;

      var names = panel.GetSelectedPartNames(manager);
      foreach (PatternPart part in names)
      {
        // Null entries from the panel are skipped.
        if (part is null)
          continue;

        foreach (PatternNode node in part.Nodes)
        {
          if (node is MultiObjectNode multiNode)
          {
            foreach (Guid id in multiNode.ObjectIdList)
              doc.Objects.Select(id);
          }
          else
            doc.Objects.Select(node.RhinoId);
        }
        // Only annotations the part reports as valid are selected.
        foreach (Guid id in part.GetValidAnnotations())
          doc.Objects.Select(id);
      }

      // One redraw after all selections shows them together.
      doc.Views.Redraw();
      return Result.Success;
    }
  }
}
