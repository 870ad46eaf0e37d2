/*
 * Keeps a font family name and size, and builds a new PdfSharp XFont or GDI+ Font from them on
 * every property read.
 */
using System.Drawing;
using PdfSharp.Drawing;

namespace IxdeTo
{
    public class FontAdapter
    {
        private string m_name;
        private float m_size;

        public FontAdapter(string familyName, float emSize)
        {
            m_name = familyName;
            m_size = emSize;
        }

        public XFont PDFFont => new XFont(m_name, m_size);
        public Font GDIFont => new Font(new FontFamily(m_name), m_size);
    }
}
