/*
 * Opens the part preview dialog and keeps, across runs, the transform node ids and part names the
 * dialog ended with, so the next run can restore that state. A saved state is reused only when
 * every saved id still finds an object in the document; otherwise the dialog starts from the
 * active parts. Scripted runs are cancelled before any dialog is shown.
 */
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.IO;
using Eto.Forms;
using Rhino.Input;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("66623348-ceb0-459d-9782-be2427b4e78d")]
  public class PartPreviewCmd : ExceptionSafeCommand
  {
    public PartPreviewCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the PartPreviewCmd command.</summary>
    public static PartPreviewCmd Instance { get { return _instance; } }
    static PartPreviewCmd _instance;

    /// <summary>
    /// Ids left by the last run, paired with m_lastPartNames; both are null before any run and
    /// after a run that ended with no transform nodes.
    /// </summary>
    List<Guid> m_lastTrafoNodes;
    List<string> m_lastPartNames;

    public override string EnglishName { get { return "J_PartPreview"; } }
    protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Parts", "partutility.html#preview");

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      if (mode == RunMode.Scripted)
        return Result.Cancel;

      // Example: with three saved ids where the second object was deleted, the loop stops at the
      // second id and the dialog falls back to selecting the active parts.
      bool prevCommandValid = true;
      var prevBlock = m_lastTrafoNodes;
      var prevPartNames = m_lastPartNames;
      if (prevBlock == null)
      {
        prevCommandValid = false;
      }
      else
      {
        foreach (Guid id in prevBlock)
        {
          if (Utility.FindObject(doc, id) is null)
          {
            prevCommandValid = false;
            break;
          }
        }
      }

      using (PartPreviewDialog dialog = new PartPreviewDialog(doc))
      {
        if (prevCommandValid)
        {
          dialog.RestorePreviousState(doc, prevPartNames, prevBlock);
        }
        else
        {
          dialog.SelectActiveParts();
        }
        EtoUtils.ShowSemiModalEto(dialog, doc);
        doc.Views.Redraw();
        // Only a non-empty result is kept, and the ids are copied into a new list so the saved
        // state does not share the dialog's own list.
        if (dialog.TrafoNodes.Count > 0)
        {
          m_lastTrafoNodes = new List<Guid>(dialog.TrafoNodes);
          m_lastPartNames = dialog.CurrentPartsNames;
        }
        else
        {
          // Clearing both fields makes the next run treat the previous state as invalid.
          m_lastTrafoNodes = null;
          m_lastPartNames = null;
        }
      }
      return Result.Success;
    }
  }
}
