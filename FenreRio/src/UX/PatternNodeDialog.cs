using System.Windows.Forms;

namespace FenreRio.UX
{
    /// <summary>
    /// WinForms base of the older node dialogs: a form with the given border, centred on its owner,
    /// with no minimize or maximize box when the border is a fixed dialog one.
    /// </summary>
    public class PatternNodeDialog : Form
    {
        public PatternNodeDialog(FormBorderStyle borderStyle)
        {
            FormBorderStyle = borderStyle;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            if (borderStyle == FormBorderStyle.FixedDialog)
            {
                MaximizeBox = false;
                MinimizeBox = false;
            }
        }
    }
}
