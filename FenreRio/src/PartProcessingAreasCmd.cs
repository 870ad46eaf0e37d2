/*
 * Shows the processing areas dialog modally over the document's main window, but only when the
 * document has at least one pattern part; otherwise it prints a message and cancels.
 */
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;

namespace FenreRio
{
  public class PartProcessingAreasCmd : ExceptionSafeCommand
  {
    public override string EnglishName { get { return "J_PartProcessingAreas"; } }
    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Parts\\processings.html";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      PartManager pManager = PartManager.AcquireFromDoc(doc);
      // VisibleState.All counts hidden parts too, so a document whose parts are all hidden still
      // opens the dialog.
      if (pManager.GetPatternParts(PartManager.VisibleState.All).Count == 0)
      {
        RhinoApp.WriteLine(I18n.Tr("No pattern parts detected in the document."));
        return Result.Cancel;
      }
      using (ProcessingAreasDialog dialog = new ProcessingAreasDialog(doc))
      {
        EtoUtils.ShowModalEto(dialog, Rhino.UI.RhinoEtoApp.MainWindowForDocument(doc));
      }

      return Result.Success;
    }
  }
}
