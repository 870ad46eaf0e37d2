using Eto.Drawing;
using Eto.Forms;
using Rhino.UI.Controls;

namespace FenreRio.UX
{
    /// <summary>
    /// A section header: a check box with its text, followed by a divider line over the rest of the
    /// width. The check box is exposed so the owner can read it and listen to it.
    /// </summary>
    public class CheckBoxSeparator : Panel
    {
        public CheckBox CheckBox { get; } = new CheckBox();

        public string Text
        {
            get => CheckBox.Text;
            set => CheckBox.Text = value;
        }

        public CheckBoxSeparator()
        {
            Content = new TableLayout
            {
                Spacing = new Size(4, 0),
                Rows = { new TableRow(CheckBox, new TableCell(new Divider(), true)) }
            };
        }
    }
}
