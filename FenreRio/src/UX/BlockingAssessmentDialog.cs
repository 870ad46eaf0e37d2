/*
 * Shows a modal blocking dialog with an indeterminate progress bar and a label naming the part
 * being assessed.
 */
using IxdeTo;

namespace FenreRio.UX
{
  public class BlockingAssessmentDialog : BlockingDialog
  {
    public BlockingAssessmentDialog(string name)
    {
      ID = "BlockingAssessmentDialog";
      var text = I18n.Tr("Assessing part");
      text += " " + name + "... ";
      m_label.Text = text;
      Title = I18n.Tr("Assessment in progress");
      m_progressBar.Indeterminate = true;
    }
  }
}
