/*
 * Shows a modal blocking dialog with a determinate progress bar while parts are being nested.
 */
using Eto.Forms;
using IxdeTo;

namespace FenreRio.UX
{
  public class BlockingNestingDialog : BlockingDialog
  {
    public BlockingNestingDialog()
    {
      var text = I18n.Tr("Nesting parts");
      m_label.Text = text;

      Title = I18n.Tr("Nesting parts");
      m_progressBar.Indeterminate = false;
    }
  }
}
