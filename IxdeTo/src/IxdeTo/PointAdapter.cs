/*
 * Keeps a float X and Y and builds a new PdfSharp XPoint or GDI+ PointF from them on each property
 * read.
 */
using System.Drawing;
using PdfSharp.Drawing;

namespace IxdeTo
{
    public class PointAdapter
    {
        private float m_x;
        private float m_y;

        public PointAdapter(float x, float y)
        {
            m_x = x;
            m_y = y;
        }

        public PointAdapter(PointF pt)
        {
            m_x = pt.X;
            m_y = pt.Y;
        }

        public XPoint PDFPoint => new XPoint(m_x,m_y);

        public PointF GDIPoint => new PointF(m_x, m_y);

        public float X => m_x;

        public float Y => m_y;
    }
}
