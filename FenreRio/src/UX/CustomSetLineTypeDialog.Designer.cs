using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino.DocObjects;

#nullable enable

namespace FenreRio.UX
{
    public partial class CustomSetLineTypeDialog
    {
        /// <summary>
        /// A list of line type previews with their names, then Cancel and OK.
        /// </summary>
        void InitializeComponent()
        {
            Resizable = true;
            MinimumSize = new Size(ImageSize.Width + ColWidth + 40, 300);

            m_lineTypeListView = new GridView
            {
                ShowHeader = false,
                AllowMultipleSelection = false,
                RowHeight = ImageSize.Height + 2
            };
            m_lineTypeListView.Columns.Add(new GridColumn { DataCell = new SelectableImageCell(), Width = ImageSize.Width });
            m_lineTypeListView.Columns.Add(new GridColumn { DataCell = new TextBoxCell(nameof(SelectableImgeGridItem.Name)), Width = ColWidth });

            m_okBtn = new Button { Text = "OK" };
            m_cancelBtn = new Button { Text = I18n.Tr("Cancel") };

            Content = new TableLayout
            {
                Padding = EtoUtils.DialogPadding,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow(m_lineTypeListView) { ScaleHeight = true },
                    TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_cancelBtn, m_okBtn)
                }
            };
        }

        /// <summary>
        /// Draws the line type as a horizontal line across an image of ImageSize, its dash pattern
        /// repeated with the pattern scaled to 40 pixels; a null line type is the continuous line.
        /// Selected previews are drawn in the highlight colours.
        /// </summary>
        static Image GeneratePreviewBitmap(Linetype? linetype, bool selected)
        {
            var bitmap = new Bitmap(ImageSize, PixelFormat.Format32bppRgba);
            var back = selected ? SystemColors.Highlight : Colors.White;
            var fore = selected ? SystemColors.HighlightText : Colors.Black;
            using (var g = new Graphics(bitmap))
            {
                g.Clear(back);
                float y = ImageSize.Height / 2f;
                double patternLength = 0;
                for (int i = 0; linetype != null && i < linetype.SegmentCount; i++)
                {
                    linetype.GetSegment(i, out double length, out bool _);
                    patternLength += length;
                }
                if (patternLength <= 0)
                {
                    g.DrawLine(fore, 0, y, ImageSize.Width, y);
                    return bitmap;
                }

                double scale = 40.0 / patternLength;
                double x = 0;
                while (x < ImageSize.Width)
                {
                    for (int i = 0; i < linetype!.SegmentCount && x < ImageSize.Width; i++)
                    {
                        linetype.GetSegment(i, out double length, out bool isSolid);
                        // A solid segment of no length is a dot.
                        double width = System.Math.Max(length * scale, isSolid ? 1 : 0);
                        if (isSolid)
                            g.DrawLine(fore, (float)x, y, (float)System.Math.Min(x + width, ImageSize.Width), y);
                        x += width;
                    }
                }
            }
            return bitmap;
        }
    }
}
