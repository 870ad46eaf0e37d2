/*
 * Keeps a color and builds a new PdfSharp XPen or GDI+ Pen with it on each property read.
 */
using System.Drawing;
using PdfSharp.Drawing;

namespace IxdeTo
{
    public class PenAdapter
    {
        private Color m_color;

        public PenAdapter(Color color)
        {
            m_color = color;
        }

        public XPen PDFPen => new XPen(XColor.FromArgb(m_color.ToArgb()));

        public Pen GDIPen => new Pen(m_color);
    }
}
