/*
 * Shows a modal blocking dialog naming the part being combined; its progress bar is indeterminate
 * unless the caller passes false.
 */
using IxdeTo;

namespace FenreRio.UX
{
  public class BlockingCombinerDialog : BlockingDialog
  {
    public BlockingCombinerDialog(string name, bool indeterminate = true)
    {
      ID = "BlockingCombinerDialog";
      var text = I18n.Tr("Combining part");
      text += " " + name + "... ";
      m_label.Text = text;
      Title = I18n.Tr("Combining dies");
      m_progressBar.Indeterminate = indeterminate;
    }
  }
}
